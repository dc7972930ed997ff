/*
 * Restyles a TMP input field to match the game's build-menu search box. It reads the HUD's build
 * UI and its search field through reflection and finds the TMP_InputField on that object or one of
 * its children. It then copies the height, the text and placeholder font settings, the caret and
 * selection look, and the text viewport's anchors and offsets onto the target. If any of these
 * pieces is missing or inactive in the HUD, the target is left untouched.
 */
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VanillaChestItemCategory
{
    internal static class BuildSearchStyle
    {
        /// <summary>
        /// Both handles are resolved once through reflection and are null if the named fields
        /// cannot be found, which Apply checks before using them.
        /// </summary>
        private static readonly FieldInfo Build = AccessTools.Field(typeof(Hud), "m_buildUi");
        private static readonly FieldInfo Search = AccessTools.Field(typeof(BuildUi), "m_searchField");
        internal static void Apply(TMP_InputField target)
        {
            if (!Hud.instance || Build == null || Search == null) return;
            var gui = Build.GetValue(Hud.instance);
            if (gui == null) return;
            var source = Search.GetValue(gui) as Component;
            // The input component may sit on the search field itself or on a child; the `true`
            // argument also searches inactive children.
            var input = source ? source.GetComponent<TMP_InputField>() ?? source.GetComponentInChildren<TMP_InputField>(true) : null;
            if (!input || !input.textComponent) return;
            var height = ((RectTransform)input.transform).rect.height;
            // A height of zero, such as before layout has run, leaves the target's size as it was.
            if (height > 0f) PickerControls.Size(target.gameObject, height, -1f);
            CopyText(input.textComponent, target.textComponent);
            var targetPlaceholder = target.placeholder as TMP_Text;
            var placeholder = input.placeholder as TMP_Text;
            // If the source has no TMP placeholder, its main text style is used for the target's
            // placeholder.
            if (targetPlaceholder) CopyText(placeholder ? placeholder : input.textComponent, targetPlaceholder);
            target.customCaretColor = input.customCaretColor;
            target.caretColor = input.caretColor;
            target.selectionColor = input.selectionColor;
            target.caretWidth = input.caretWidth;
            target.caretBlinkRate = input.caretBlinkRate;
            // The viewport is only copied when both fields have one, since either can be
            // unassigned.
            if (input.textViewport && target.textViewport)
            {
                target.textViewport.anchorMin = input.textViewport.anchorMin;
                target.textViewport.anchorMax = input.textViewport.anchorMax;
                target.textViewport.pivot = input.textViewport.pivot;
                target.textViewport.offsetMin = input.textViewport.offsetMin;
                target.textViewport.offsetMax = input.textViewport.offsetMax;
            }
        }
        /// <summary>
        /// Copies only style properties and never the text content. The shared material is assigned
        /// after the font, so the target ends with the source's material.
        /// </summary>
        private static void CopyText(TMP_Text source, TMP_Text target)
        {
            target.font = source.font;
            target.fontSharedMaterial = source.fontSharedMaterial;
            target.fontSize = source.fontSize;
            target.fontStyle = source.fontStyle;
            target.fontWeight = source.fontWeight;
            target.enableAutoSizing = source.enableAutoSizing;
            target.fontSizeMin = source.fontSizeMin;
            target.fontSizeMax = source.fontSizeMax;
            target.color = source.color;
            target.alignment = source.alignment;
            target.characterSpacing = source.characterSpacing;
            target.wordSpacing = source.wordSpacing;
            target.margin = source.margin;
        }
    }
}
