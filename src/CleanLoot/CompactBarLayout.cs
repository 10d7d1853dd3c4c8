/*
 * Positions a compact bar under a panel, and a popup attached to that bar, inside a safe screen
 * box with Y growing upward.
 */
using System;
namespace CleanLoot
{
    internal static class CompactBarLayout
    {
        internal static ScreenBox Below(ScreenBox panel, ScreenBox safe, float height, float gap)
        {
            // Width is capped to the safe area, and x slides left only as far as needed to keep
            // the right edge inside. Height is not clamped.
            var w = Math.Min(panel.Width, safe.Width); var x = Math.Max(safe.X, Math.Min(panel.X, safe.Right - w));
            return new ScreenBox(x, panel.Y - gap - height, w, height);
        }

        internal static ScreenBox Popup(ScreenBox bar, ScreenBox safe, float width, float height, float gap)
        {
            width = Math.Min(width, safe.Width); height = Math.Min(height, safe.Height);
            var x = Math.Max(safe.X, Math.Min(bar.Right - width, safe.Right - width));
            var y = bar.Y - gap - height;
            // Falls back to above the bar when there is no room below, then clamps into the safe
            // area.
            if (y < safe.Y) y = bar.Top + gap;
            y = Math.Max(safe.Y, Math.Min(y, safe.Top - height));
            return new ScreenBox(x, y, width, height);
        }
    }
}
