/*
 * Computes which slice of a fixed-height list to lay out. Calculate returns the first index and
 * the count of rows, padded by overscan on each side, and Step moves an offset by one row within
 * the scrollable range.
 */
using System;

namespace VanillaChestItemCategory
{
    internal readonly struct VisibleRows
    {
        internal readonly int First;
        internal readonly int Count;
        internal VisibleRows(int first, int count) { First = first; Count = count; }
        internal static VisibleRows Calculate(
            int total,
            float rowHeight,
            float offset,
            float viewportHeight,
            int overscan)
        {
            if (total <= 0 || rowHeight <= 0f)
                return new VisibleRows(0, 0);
            // Rows the viewport reaches from the first row's top are rounded up, so a partly shown
            // row at either edge is counted.
            var visible = (int)Math.Ceiling((Math.Max(0f, viewportHeight) + Math.Max(0f, offset) % rowHeight) / rowHeight);
            // Example: total 100, rowHeight 30, offset 45, viewport 90 and overscan 2 give visible
            // 4 and count 8. first is floor(1.5) − 2, clamped up to 0; the total − count bound
            // keeps the slice inside the list.
            var count = Math.Min(total, Math.Max(1, visible) + overscan * 2);
            var first = Math.Min(
                Math.Max(0, (int)Math.Floor(Math.Max(0f, offset) / rowHeight) - overscan),
                total - count);
            return new VisibleRows(first, count);
        }
    }

    internal static class ScrollPosition
    {
        /// <summary>
        /// Example: 10 rows of 30 px in a 90 px viewport allow offsets up to 210, so stepping down
        /// from 200 gives 210.
        /// </summary>
        internal static float Step(int count, float rowHeight, float viewportHeight, float offset, int direction)
            => Math.Max(0f, Math.Min(Math.Max(0f, count * rowHeight - viewportHeight), offset + direction * rowHeight));
    }
}
