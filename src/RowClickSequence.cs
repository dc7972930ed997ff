/*
 * Detects a double click on one item: the first primary click remembers its id, and a second click
 * with count two on that id returns true.
 */
namespace VanillaChestItemCategory
{
    internal sealed class RowClickSequence
    {
        string previous;
        internal bool Register(string id, int clickCount, bool primary, bool enabled)
        {
            if (!primary || enabled == false || string.IsNullOrEmpty(id))
            {
                Reset();
                return false;
            }
            var activate = clickCount == 2 && previous == id;
            previous = clickCount < 2 ? id : null;
            return activate;
        }

        internal void Reset() => previous = null;
    }
}
