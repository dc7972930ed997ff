/*
 * Looks up UI strings in an embedded tab-separated table that is loaded on the first call. The
 * header row maps language names to column indexes, and each later row is keyed by its first cell.
 * The game's selected language is mapped through aliases and falls back to the English column when
 * its cell is missing or blank. Unknown keys come back unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace VanillaChestItemCategory;

internal static class Texts
{
    private static readonly Dictionary<string, string[]> Values = new();
    private static readonly Dictionary<string, int> Languages = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Portuguese"] = "Portuguese_Brazilian",
        ["PortugueseBrazilian"] = "Portuguese_Brazilian",
        ["Portuguese (Brazil)"] = "Portuguese_Brazilian",
        ["Portuguese (Brazilian)"] = "Portuguese_Brazilian",
        ["ChineseTrad"] = "Chinese_Trad",
        ["Chinese_Traditional"] = "Chinese_Trad",
        ["ChineseTraditional"] = "Chinese_Trad",
        ["Traditional Chinese"] = "Chinese_Trad",
        ["Chinese (Traditional)"] = "Chinese_Trad"
    };

    internal static string Get(string key)
    {
        // The table loads once. Rows with fewer than two cells or an empty key are skipped, and
        // for a duplicate key the last row wins.
        if (Values.Count == 0)
        {
            using var stream = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("VanillaChestItemCategory.Resources.localization.tsv"));
            string[] languages = stream.ReadLine().Split('\t');
            for (int i = 1; i < languages.Length; i++) Languages.Add(languages[i], i);
            while (!stream.EndOfStream)
            {
                string[] cells = stream.ReadLine().Split('\t');
                if (cells.Length >= 2 && cells[0].Length > 0) Values[cells[0]] = cells;
            }
        }
        if (!Values.TryGetValue(key, out string[] row)) return key;
        // Falls back to "English" when the localization instance does not exist yet.
        string language = Localization.instance?.GetSelectedLanguage() ?? "English";
        if (Aliases.TryGetValue(language, out string alias)) language = alias;
        // A row shorter than the language's index, or holding only whitespace there, yields the
        // English cell instead.
        return Languages.TryGetValue(language, out int index) && index < row.Length && !string.IsNullOrWhiteSpace(row[index]) ? row[index] : row[Languages["English"]];
    }
}
