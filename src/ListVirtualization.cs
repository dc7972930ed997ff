using System;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine;
using Time = UnityEngine.Time;

namespace VanillaChestItemCategory;

/// <summary>
/// A double click activates only when both clicks land on the same item id.
/// </summary>
internal sealed class RowClickSequence
{
    private string previous;
    internal bool Register(string id, int clickCount, bool primary, bool enabled)
    {
        // Any non-primary, disabled or id-less click breaks the sequence.
        if (!primary || enabled == false || string.IsNullOrEmpty(id))
        {
            Reset();
            return false;
        }
        // A triple click should not make a third activation after the second.
        bool activate = clickCount == 2 && previous == id;
        // Armed on a first click and cleared on the second or any later click.
        previous = clickCount < 2 ? id : null;
        return activate;
    }
    internal void Reset() { previous = null; }
}

/// <summary>Row window for a fixed-height virtual list; no Unity layout side effects.</summary>
internal readonly struct VisibleRows
{
    internal readonly int First;
    internal readonly int Count;
    internal VisibleRows(int first, int count)
    {
        First = first;
        Count = count;
    }

    internal static VisibleRows Calculate(int total, float rowHeight,
        float offset, float viewportHeight, int overscan)
    {
        if (total <= 0 || rowHeight <= 0f) return new VisibleRows(0, 0);
        // Rows needed: ceil((viewport + the part of the first row scrolled past) / row), at least
        // 1, plus overscan on both sides, capped at the total. A 200 viewport with rows of 30 and
        // overscan 2 needs 7 + 4 = 11.
        int visible = Math.Min(total, Math.Max(1,
            (int)Math.Ceiling((Math.Max(0f, viewportHeight) + Math.Max(0f, offset) % rowHeight) / rowHeight))
            + overscan * 2);
        // First row is floor(offset / row) minus overscan, pulled back so the window never runs
        // past the end. At offset 95 that is 3 - 2 = 1.
        int first = Math.Min(
            Math.Max(0, (int)Math.Floor(Math.Max(0f, offset) / rowHeight) - overscan),
            total - visible);
        return new VisibleRows(first, visible);
    }
}

internal static class ScrollPosition
{
    internal static float Step(int count, float rowHeight, float viewportHeight,
        float offset, int direction)
    {
        float maximum = Math.Max(0f, count * rowHeight - viewportHeight);
        // Preserve the fractional remainder: small arrow steps are real
        // intermediate positions between rows, not a sign that scrolling failed.
        return Math.Max(0f, Math.Min(maximum, offset + direction * rowHeight));
    }
}

/// <summary>
/// UGUI buttons do not auto-repeat while held. This per-button component
/// repeats the arrow's scroll step while the left mouse button stays down.
/// </summary>
internal sealed class ScrollArrowHold : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
    /// <summary>
    /// Unscaled time keeps holds repeating while the game's time scale is 0.
    /// </summary>
    private static long Milliseconds =>
        (long)(Time.unscaledTimeAsDouble * 1000d);
    private readonly ScrollRepeat repeat = new ScrollRepeat();
    private Button button;
    private Action<int> scroll;
    private int pointer;

    internal void Configure(Button target, Action<int> action)
    {
        button = target;
        scroll = action;
    }

    public void OnPointerDown(PointerEventData data)
    {
        if (data.button != PointerEventData.InputButton.Left
            || !button || !button.IsInteractable()) return;
        // Only the pointer that pressed can end the hold.
        pointer = data.pointerId;
        repeat.Press(Milliseconds);
    }

    public void OnPointerUp(PointerEventData data)
    {
        if (data.button != PointerEventData.InputButton.Left
            || data.pointerId != pointer) return;
        // Do not let the underlying first-click action repeat the first step.
        if (repeat.Repeated) data.eligibleForClick = false;
        repeat.Release();
    }

    private void Update()
    {
        if (!repeat.Held) return;
        if (!button || !button.IsActive() || !button.IsInteractable()
            || !Input.GetMouseButton(0))
        {
            repeat.Release();
            return;
        }
        UiTheme T = UiTheme.Current;
        int count = repeat.Advance(Milliseconds,
            T.scrollHoldDelayMs, T.scrollHoldIntervalMs);
        // After a slow frame count can exceed 1, so the scroll catches up in one step.
        if (count > 0) scroll?.Invoke(count);
    }

    private void OnDisable() => repeat.Release();

    /// <summary>
    /// Losing focus can swallow the mouse release.
    /// </summary>
    private void OnApplicationFocus(bool focused)
    {
        if (!focused) repeat.Release();
    }
}

/// <summary>Monotonic event timing for virtual-list arrow holds.</summary>
internal sealed class ScrollRepeat
{
    private long pressedAt;
    private long emitted;
    internal bool Held { get; private set; }
    internal bool Repeated { get; private set; }
    internal void Press(long milliseconds)
    {
        pressedAt = milliseconds;
        emitted = 0L;
        Held = true;
        Repeated = false;
    }
    internal int Advance(long milliseconds, int delay, int interval)
    {
        // Nothing is due before the delay has passed, or if the clock reads earlier than the
        // press.
        if (!Held || interval <= 0 || delay < 0
            || milliseconds < pressedAt || milliseconds - pressedAt < delay)
            return 0;
        // One step is due at the delay, then one more per interval. With delay 400 and interval
        // 100, 650 ms after the press 1 + 250 / 100 = 3 are due.
        long due = 1L + (milliseconds - pressedAt - delay) / interval;
        long count = Math.Max(0L, due - emitted);
        // Counts steps already emitted so each due step is returned exactly once.
        emitted = Math.Max(emitted, due);
        // Lets OnPointerUp suppress the normal click after a hold has scrolled.
        Repeated |= count > 0L;
        return (int)Math.Min(int.MaxValue, count);
    }
    internal void Release() { Held = false; }
}
