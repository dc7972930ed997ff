/*
 * Copies font, material, style, weight, colour and spacing from an existing inventory dialog
 * heading onto a given text. The skills dialog is read through reflection first, with the texts
 * dialog as fallback; if neither yields a text, the target is left as it was.
 */
using System;
using HarmonyLib;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VanillaChestItemCategory;

internal static class InventoryTitleStyle {
  internal static void Apply(TMP_Text target, InventoryGui gui) {
    var skills = AccessTools.Field(typeof(InventoryGui), "m_skillsDialog")?.GetValue(gui) as Component;
    var source = Find(skills) ?? Find(AccessTools.Field(typeof(InventoryGui), "m_textsDialog")?.GetValue(gui) as Component);
    if (!source) return;
    target.font = source.font;
    target.fontSharedMaterial = source.fontSharedMaterial;
    target.fontStyle = source.fontStyle;
    target.fontWeight = source.fontWeight;
    target.color = source.color;
    target.characterSpacing = source.characterSpacing;
    target.wordSpacing = source.wordSpacing;
  }

  static TMP_Text Find(Component dialog) {
    if (!dialog) return null;
    // Inactive children count too. Texts named Title or Topic in any case sort first, and after
    // that larger font sizes come first.
    return dialog.GetComponentsInChildren<TMP_Text>(true)
      .OrderByDescending(text => string.Equals(text.name, "Title", StringComparison.OrdinalIgnoreCase) || string.Equals(text.name, "Topic", StringComparison.OrdinalIgnoreCase))
      .ThenByDescending(text => text.fontSize)
      .FirstOrDefault();
  }
}
