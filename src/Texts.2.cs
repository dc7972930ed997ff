/*
 * Returns localized UI strings from an embedded tab-separated table read on the first call. The
 * first row names a language per column, and each later row holds a key followed by its
 * translations. Get maps the game's selected language through Aliases, falls back to English for
 * blank or missing cells, and returns the key itself when the table has no such key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace VanillaChestItemCategory;

internal static class Texts {
  static readonly Dictionary<string, string[]> Values = new Dictionary<string, string[]>();
  static readonly Dictionary<string, int> Languages =
      new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Maps other spellings of two language names to the column headers used in the table.
  /// </summary>
  static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
    { "Portuguese", "Portuguese_Brazilian" }, { "PortugueseBrazilian", "Portuguese_Brazilian" },
    { "Portuguese (Brazil)", "Portuguese_Brazilian" }, { "Portuguese (Brazilian)", "Portuguese_Brazilian" },
    { "ChineseTrad", "Chinese_Trad" }, { "Chinese_Traditional", "Chinese_Trad" },
    { "ChineseTraditional", "Chinese_Trad" }, { "Traditional Chinese", "Chinese_Trad" },
    { "Chinese (Traditional)", "Chinese_Trad" } };

  internal static string Get(string key) {
    if (Values.Count == 0) {
      using StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly()
          .GetManifestResourceStream("VanillaChestItemCategory.Resources.localization.tsv")!);
      string[] header = reader.ReadLine()!.Split('\t');
      for (int column = 1; column < header.Length; column++) Languages.Add(header[column], column);
      while (!reader.EndOfStream) {
        string[] parts = reader.ReadLine()!.Split('\t');
        // Rows with fewer than two cells or an empty key are skipped; a repeated key keeps its
        // last row.
        if (parts.Length >= 2 && parts[0].Length > 0) Values[parts[0]] = parts;
      }
    }
    if (!Values.TryGetValue(key, out string[] translations)) return key;
    string language = Localization.instance?.GetSelectedLanguage() ?? "English";
    if (Aliases.TryGetValue(language, out string alias)) language = alias;
    // For example, if a row has no cell in the selected language's column, or that cell is blank,
    // the English column's text is returned.
    return Languages.TryGetValue(language, out int index) && index < translations.Length &&
        !string.IsNullOrWhiteSpace(translations[index]) ? translations[index] : translations[Languages["English"]];
  }
}
