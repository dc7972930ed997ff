/*
 * Finds the key-hints toggle on the settings prefab of whichever of Menu or FejdStartup has a live
 * instance, reading private fields by name through HarmonyLib, and copies its look onto picker
 * widgets. ApplyText copies that toggle's label font settings. ApplyToggle adds a frame and a
 * round dot to a picker toggle. The frame is a cloned sprite Image when one exists, otherwise a
 * drawn ring. When any lookup fails, the fields stay null and the Apply methods fall back to
 * UiTheme colours or leave the target unchanged.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;

namespace VanillaChestItemCategory
{
    // Looks up the live game's themed widgets off the Settings menu prefab
    // instead of hardcoding them, so the picker matches whatever is rendering the
    // UI right now. The key-hints toggle of the gameplay settings page serves as
    // the source for both the text style and the checkbox frame.
    internal sealed class SettingsUiStyle
    {
        private readonly TMP_Text text;
        private readonly Toggle toggle;

        internal SettingsUiStyle()
        {
            // Menu is tried first, and FejdStartup is consulted only when Menu yields no prefab.
            GameObject prefab = Prefab(typeof(Menu)) ?? Prefab(typeof(FejdStartup));
            if (!prefab) return;

            GameplaySettings gameplay = prefab.GetComponentInChildren<GameplaySettings>(true);
            if (!gameplay) return;

            // If the field is not found, Field returns null, the conditional access stops, and
            // toggle stays null.
            toggle = AccessTools.Field(typeof(GameplaySettings), "m_showKeyHints")
                ?.GetValue(gameplay) as Toggle;

            if (toggle) text = toggle.GetComponentInChildren<TMP_Text>(true);

            // Covers a label that sits beside the toggle under its parent rather than inside it.
            if (!text && toggle && toggle.transform.parent)
                text = toggle.transform.parent.GetComponentInChildren<TMP_Text>(true);
        }

        private static GameObject Prefab(Type owner)
        {
            // The static m_instance is null when the owner has no live instance, so no prefab is
            // returned.
            object instance = AccessTools.Field(owner, "m_instance")?.GetValue(null);
            return instance == null ? null : AccessTools.Field(owner, "m_settingsPrefab")?.GetValue(instance) as GameObject;
        }

        internal void ApplyText(TMP_Text target)
        {
            // Without a source label, the target keeps all of its own styling.
            if (!text) return;

            target.font = text.font;
            target.fontSharedMaterial = text.fontSharedMaterial;
            target.fontWeight = text.fontWeight;
            target.color = text.color;
            target.fontStyle = text.fontStyle;
            target.characterSpacing = text.characterSpacing;
            target.wordSpacing = text.wordSpacing;
        }

        internal void ApplyToggle(Toggle target, RectTransform frameRect, RectTransform markRect)
        {
            // Passing false makes the fallback an outline ring instead of a disc.
            Graphic frame = Graphic(frameRect, toggle != null ? toggle.targetGraphic : null, false);

            PickerControls.Stretch(markRect, 0f);
            PickerRoundToggleGraphic mark = markRect.gameObject.AddComponent<PickerRoundToggleGraphic>();
            mark.Filled = true;
            mark.raycastTarget = false;
            UiTheme theme = UiTheme.Current;
            mark.color = new Color(theme.actionTintR, theme.actionTintG, theme.actionTintB);
            target.graphic = mark;
            // Setting the alpha directly makes the dot match the starting isOn state at once, with
            // no fade.
            mark.canvasRenderer.SetAlpha(target.isOn ? 1f : 0f);
            target.targetGraphic = frame;

            if (toggle)
            {
                target.colors = toggle.colors;
                target.transition = toggle.transition;
                target.spriteState = toggle.spriteState;
            }
        }

        private static Graphic Graphic(RectTransform rect, Graphic original, bool filled)
        {
            // The Unity truthiness check also rejects a destroyed Image, and an Image without a
            // sprite falls through to the drawn ring.
            if (original is Image image && image && image.sprite)
            {
                Image clone = rect.gameObject.AddComponent<Image>();
                clone.sprite = image.sprite;
                clone.material = image.material;
                clone.color = image.color;
                clone.type = image.type;
                clone.preserveAspect = true;
                clone.raycastTarget = false;
                clone.pixelsPerUnitMultiplier = image.pixelsPerUnitMultiplier;
                return clone;
            }

            PickerRoundToggleGraphic mark = rect.gameObject.AddComponent<PickerRoundToggleGraphic>();
            mark.Filled = filled;
            mark.raycastTarget = false;
            UiTheme theme = UiTheme.Current;
            mark.color = filled ? new Color(theme.actionTintR, theme.actionTintG, theme.actionTintB) : new Color(theme.toggleFrameShade, theme.toggleFrameShade, theme.toggleFrameShade);
            return mark;
        }

    }

    internal sealed class PickerRoundToggleGraphic : MaskableGraphic
    {
        internal bool Filled;

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            Rect rect = rectTransform.rect;
            // For example, a 20x16 rect gives radius 8, and a stroke of 2 then gives inner 6, a
            // ring 2 units thick.
            float radius = Mathf.Min(rect.width, rect.height) * 0.5f;
            // An inner radius of 0 puts every inner vertex at the centre, so the ring closes into
            // a disc.
            float inner = Filled ? 0f : Mathf.Max(0f, radius - UiTheme.Current.headerIconStroke);
            var theme = UiTheme.Current;
            if (Filled) radius *= theme.toggleDotRatio;
            int sides = theme.toggleSides;
            for (int i = 0; i < sides; i++)
            {
                // The half-step offset rotates the polygon; with 4 sides the vertices land at 45°,
                // 135° and so on, giving an axis-aligned square.
                float angle = (i + 0.5f) * Mathf.PI * 2f / sides;
                Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                mesh.AddVert(rect.center + dir * radius, color, Vector2.zero);
                mesh.AddVert(rect.center + dir * inner, color, Vector2.zero);
            }
            for (int i = 0; i < sides; i++)
            {
                // Vertices are interleaved, with outer at 2i and inner at 2i+1, and the modulo
                // joins the last segment back to vertex 0.
                int o = i * 2;
                int n = ((i + 1) % sides) * 2;
                mesh.AddTriangle(o, n, o + 1);
                mesh.AddTriangle(n, n + 1, o + 1);
            }
        }
    }
}
