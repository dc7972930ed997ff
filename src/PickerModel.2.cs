/*
 * Holds the editable state of a two-list picker. It keeps an ordered, duplicate-free draft of ids,
 * a search text, a set of checked categories where an empty set means all, and one selected id per
 * side. Add copies the left selection into the draft and Remove drops the right one; each returns
 * false when the move is not allowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace VanillaChestItemCategory
{
    internal sealed class PickerModel
    {
        internal IReadOnlyList<string> Draft { get; }
        readonly List<string> draft = new List<string>();
        internal string Search { get; set; } = "";
        readonly HashSet<string> categories = new HashSet<string>(StringComparer.Ordinal);
        internal static readonly string[] CategoryKeys = { "all", "materials", "food", "equipment", "tools", "other" };
        internal PickerModel() { Draft = draft.AsReadOnly(); }
        /// <summary>
        /// Drops empty and repeated ids, keeping first occurrences in their order, and resets both
        /// selections, the search and the categories.
        /// </summary>
        internal void Load(IEnumerable<string> ids) { draft.Clear(); foreach (var id in ids.Where(id => !string.IsNullOrEmpty(id)).Distinct(StringComparer.Ordinal)) draft.Add(id); LeftId = RightId = null; Search = ""; categories.Clear(); }
        internal bool CategoryChecked(string key) => key == "all" ? AllCategories : categories.Contains(key);
        /// <summary>
        /// Checking "all" clears every category, unchecking it changes nothing, and unknown keys
        /// throw.
        /// </summary>
        internal void SetCategory(string key, bool enabled) { if (!CategoryKeys.Contains(key, StringComparer.Ordinal)) throw new ArgumentException("Unknown category."); if (key == "all") { if (enabled) categories.Clear(); } else if (enabled) categories.Add(key); else categories.Remove(key); }
        internal bool Matches(string id, string name, string category) => (AllCategories || categories.Contains(category)) && CatalogRules.Matches(id, name, category, "all", Search);
        internal string LeftId { get; private set; }
        internal string RightId { get; private set; }
        internal bool AllCategories => categories.Count == 0;
        internal bool CanAdd => LeftId != null && !draft.Contains(LeftId);
        internal bool CanRemove => RightId != null && draft.Contains(RightId);
        internal void SelectLeft(string id) { LeftId = id; }
        internal void SelectRight(string id) { RightId = draft.Contains(id) ? id : null; }
        internal void KeepVisibleLeft(IEnumerable<string> visible) { if (LeftId != null && !visible.Contains(LeftId, StringComparer.Ordinal)) LeftId = null; }
        /// <summary>
        /// Ids that StorageFilter.ValidId rejects are refused; after adding, the right selection
        /// moves to the new id.
        /// </summary>
        internal bool Add() { if (!CanAdd || !StorageFilter.ValidId(LeftId)) return false; draft.Add(LeftId); RightId = LeftId; return true; }
        /// <summary>
        /// After removal, the item that moved into the gap is selected, or else the new last one:
        /// removing c from [a, b, c] selects b.
        /// </summary>
        internal bool Remove() { if (!CanRemove) return false; var index = draft.IndexOf(RightId); draft.RemoveAt(index); RightId = draft.Count == 0 ? null : draft[Math.Min(index, draft.Count - 1)]; return true; }
    }
}
