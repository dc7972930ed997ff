/*
 * Holds the state of an item picker: a draft list of chosen ids, the search text, the set of
 * ticked categories and the current selection on each side. Load resets everything for a new
 * draft. Available builds the filtered left-hand list, and Add and Remove move the selected id
 * into or out of the draft while keeping a right-hand selection. An empty category set means every
 * category passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VanillaChestItemCategory;

internal sealed class PickerModel
{
    /// <summary>
    /// Keys accepted by SetCategory; "all" is never stored but stands for the empty set.
    /// </summary>
    internal static readonly string[] CategoryKeys = {
        "all", "materials", "food", "equipment", "tools", "other"
    };
    private readonly List<string> draft = new List<string>();
    private readonly HashSet<string> categories = new HashSet<string>(StringComparer.Ordinal);

    internal PickerModel()
    {
        Draft = draft.AsReadOnly();
    }

    internal IReadOnlyList<string> Draft { get; }
    internal string Search { get; set; } = "";
    internal string LeftId { get; private set; }
    internal string RightId { get; private set; }
    internal bool AllCategories => categories.Count == 0;
    /// <summary>
    /// Adding needs a left selection not yet in the draft; removing needs a right selection that is
    /// in it.
    /// </summary>
    internal bool CanAdd => LeftId != null && !draft.Contains(LeftId);
    internal bool CanRemove => RightId != null && draft.Contains(RightId);

    internal void Load(IEnumerable<string> ids)
    {
        draft.Clear();
        // Drops null and empty ids and later duplicates, keeping the order of first appearance.
        foreach (string id in ids.Where(id => !string.IsNullOrEmpty(id)).Distinct(StringComparer.Ordinal))
        {
            draft.Add(id);
        }
        LeftId = RightId = null;
        Search = "";
        categories.Clear();
    }

    internal bool CategoryChecked(string key) =>
        key == "all" ? AllCategories : categories.Contains(key);

    internal void SetCategory(string key, bool enabled)
    {
        if (!CategoryKeys.Contains(key, StringComparer.Ordinal))
            throw new ArgumentException("Unknown category.");
        // Ticking all clears every category, while unticking all changes nothing, so only ticking
        // a specific category narrows the filter.
        if (key == "all") { if (enabled) categories.Clear(); return; }
        if (enabled) categories.Add(key); else categories.Remove(key);
    }

    /// <summary>
    /// The category set does the category filtering, so CatalogRules.Matches receives "all" and is
    /// left to apply the search text.
    /// </summary>
    internal bool Matches(string id, string name, string category) =>
        (AllCategories || categories.Contains(category)) &&
        CatalogRules.Matches(id, name, category, "all", Search);

    internal void SelectLeft(string id) { LeftId = id; }
    /// <summary>
    /// An id that is not in the draft clears the right selection.
    /// </summary>
    internal void SelectRight(string id) { RightId = draft.Contains(id) ? id : null; }

    internal void KeepVisibleLeft(IEnumerable<string> visible)
    {
        // Clears the left selection once the current filter hides it.
        if (LeftId != null && !visible.Contains(LeftId, StringComparer.Ordinal)) LeftId = null;
    }

    internal List<CatalogItem> Available(IEnumerable<CatalogItem> catalog,
        IEnumerable<CatalogItem> contents)
    {
        var chestItems = contents.ToList();
        // Matching chest contents come first, then matching catalog items whose ids are not in the
        // chest, so a chest item is not listed again from the catalog.
        var result = chestItems.Where(item => Matches(item.Id, item.Name, item.Category)).ToList();
        var chestIds = new HashSet<string>(chestItems.Select(item => item.Id), StringComparer.Ordinal);
        result.AddRange(catalog.Where(item => !chestIds.Contains(item.Id) && Matches(item.Id, item.Name, item.Category)));
        return result;
    }

    internal bool Add()
    {
        // The id must also pass StorageFilter.ValidId, and the added id becomes the right-hand
        // selection.
        if (!CanAdd || !StorageFilter.ValidId(LeftId)) return false;
        draft.Add(LeftId);
        RightId = LeftId;
        return true;
    }

    internal bool Remove()
    {
        if (!CanRemove) return false;
        var index = draft.IndexOf(RightId);
        draft.RemoveAt(index);
        // The item that moves into the freed slot becomes selected, or the new last item: removing
        // b from [a, b, c] selects c, and removing c selects b.
        RightId = draft.Count == 0 ? null : draft[Math.Min(index, draft.Count - 1)];
        return true;
    }
}
