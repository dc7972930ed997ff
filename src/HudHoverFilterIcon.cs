/*
 * Shows a funnel icon next to a container's filter description in the crosshair hover text. A
 * Harmony postfix on the HUD's crosshair update calls Track. Track follows the HUD's hover label,
 * checks that StorageFilterHover's description of the hovered container appears in it, and resets
 * placement when that text or the label changes. Capture turns the description's first visible
 * character into a layout once the label's mesh is current, either directly or from TextMeshPro's
 * text-changed event. Flush then writes the layout to the icon and shows it. The sprite and
 * texture are built on first use and kept until Dispose.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;

namespace VanillaChestItemCategory;

[HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
internal static class HudFilterImagePatch {
  /// <summary>
  /// __0 is the patched method's first argument, received as a Player.
  /// </summary>
  static void Postfix(Hud __instance, Player __0) => HudHoverFilterIcon.Track(__instance, __0);
}

internal static class HudHoverFilterIcon {
  static TMP_Text label;
  static Image icon;
  static Sprite sprite;
  static Texture2D texture;
  static string wanted;
  static HoverIconLayout placement;
  static bool placementReady, applied;

  internal static void Track(Hud hud, Player player) {
    var current = hud.m_hoverName;
    // A new label drops the old subscription and icon, and the handler is registered only when the
    // new label exists.
    if (label != current) {
      Detach();
      label = current;
      if (label) TMPro_EventManager.TEXT_CHANGED_EVENT.Add(OnTextChanged);
    }

    var hover = player ? player.GetHoverObject() : null;
    var container = hover ? hover.GetComponentInParent<Hoverable>() as Container : null;
    var text = container ? StorageFilterHover.Describe(container) : null;
    // Any missing piece hides the icon and clears wanted, so returning to the same container
    // starts placement again.
    if (!label || !label.isActiveAndEnabled || text == null || label.text.IndexOf(text, StringComparison.Ordinal) < 0) {
      wanted = null;
      placementReady = applied = false;
      SetVisible(false);
      return;
    }
    EnsureImage();
    // havePropertiesChanged means TextMeshPro has not regenerated the label yet, so its character
    // positions would be stale until recaptured.
    if (wanted != text || label.havePropertiesChanged) {
      wanted = text;
      placementReady = applied = false;
      SetVisible(false);
    }
    if (!placementReady && !label.havePropertiesChanged) Capture();
  }

  static void OnTextChanged(UnityEngine.Object changed) {
    if (changed == label) Capture();
  }

  static void Capture() {
    placementReady = applied = false;
    if (!label || wanted == null || label.textInfo == null) return;
    // LastIndexOf picks the final copy if the description appears more than once. character.index
    // is a position in the source string, so the first visible character at or after start anchors
    // the icon.
    var start = label.text.LastIndexOf(wanted, StringComparison.Ordinal);
    if (start < 0) return;
    for (int i = 0; i < label.textInfo.characterCount; i++) {
      var character = label.textInfo.characterInfo[i];
      if (character.index < start || !character.isVisible) continue;
      placement = HoverIconLayout.Calculate(character.origin, character.ascender, character.descender, character.pointSize);
      // A zero size leaves placementReady false, so Flush keeps the icon hidden.
      placementReady = placement.Size > 0f;
      return;
    }
  }

  internal static void Flush() {
    if (!icon || !label || wanted == null || !placementReady || !label.isActiveAndEnabled) {
      SetVisible(false);
      return;
    }
    // Moving a RectTransform is skipped while the canvas is rebuilding, and a later call applies
    // it.
    if (CanvasUpdateRegistry.IsRebuildingGraphics() || CanvasUpdateRegistry.IsRebuildingLayout()) return;
    if (!applied) {
      var rect = icon.rectTransform;
      // Anchoring at the label's pivot puts the icon's reference point at the label's local
      // origin, which is where character origins are measured from. The zero pivot makes Left and
      // Bottom the icon's lower-left corner.
      rect.anchorMin = rect.anchorMax = ((RectTransform)label.transform).pivot;
      rect.pivot = Vector2.zero;
      rect.anchoredPosition = new Vector2(placement.Left, placement.Bottom);
      rect.sizeDelta = Vector2.one * placement.Size;
      applied = true;
    }
    SetVisible(true);
  }

  static void SetVisible(bool value) {
    // Checking activeSelf first avoids calling SetActive on every call.
    if (icon && icon.gameObject.activeSelf != value) icon.gameObject.SetActive(value);
  }

  static void EnsureImage() {
    if (icon) return;
    if (!sprite) CreateSprite();
    var go = new GameObject("ChestItemFilter_HoverIcon", typeof(RectTransform));
    go.SetActive(false);
    go.transform.SetParent(label.transform, false);
    icon = go.AddComponent<Image>();
    icon.sprite = sprite;
    icon.color = Color.white;
    icon.preserveAspect = true;
    icon.raycastTarget = false;
    // ignoreLayout keeps any layout group on the label from moving the icon, which is a child so
    // it follows the label.
    go.AddComponent<LayoutElement>().ignoreLayout = true;
  }

  static void CreateSprite() {
    var size = UiTheme.Current.hoverIconResolution;
    texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "ChestItemFilter_Funnel", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
    var pixels = new Color[size * size];
    // The outline lives in a 24-unit square with y growing downward, and each pixel centre is
    // mapped into it; at resolution 48 one pixel spans 0.5 units.
    float scale = 24f / size;
    float stroke = UiTheme.Current.headerIconStroke * .5f;
    var points = FilterIconGraphic.Outline;
    for (int y = 0; y < size; y++) {
      for (int x = 0; x < size; x++) {
        var point = new Vector2((x + .5f) * scale, 24f - (y + .5f) * scale);
        float distance = float.PositiveInfinity;
        for (int i = 0; i < points.Length; i++) {
          var start = points[i];
          // The modulo closes the outline by joining the last point to the first, and the clamped
          // projection finds the nearest point on each segment.
          var through = points[(i + 1) % points.Length] - start;
          var nearest = start + through * Mathf.Clamp01(Vector2.Dot(point - start, through) / through.sqrMagnitude);
          distance = Mathf.Min(distance, (point - nearest).magnitude);
        }
        // Alpha ramps over one pixel at the stroke edge: with scale 0.5 and half stroke 1, a
        // distance of 0.75 gives alpha 1, 1.0 gives 0.5 and 1.25 gives 0.
        pixels[y * size + x] = new Color(1f, 1f, 1f, Mathf.Clamp01((stroke + scale * .5f - distance) / scale));
      }
    }
    texture.SetPixels(pixels);
    // No mipmaps are built and the CPU copy is released, so the pixels cannot be read back
    // afterwards.
    texture.Apply(false, true);
    sprite = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(.5f, .5f));
    sprite.name = "ChestItemFilter_Funnel";
  }

  static void Detach() {
    // is not null skips Unity's destroyed-object check, so the handler is removed even when the
    // old label was already destroyed.
    if (label is not null) TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(OnTextChanged);
    if (icon) UnityEngine.Object.Destroy(icon.gameObject);
    label = null;
    icon = null;
    wanted = null;
    placementReady = applied = false;
  }

  internal static void Dispose() {
    Detach();
    // Unlike Detach, this also destroys the sprite and texture, and the next EnsureImage rebuilds
    // them.
    if (sprite) UnityEngine.Object.Destroy(sprite);
    if (texture) UnityEngine.Object.Destroy(texture);
    sprite = null;
    texture = null;
  }
}
