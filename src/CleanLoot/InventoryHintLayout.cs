/*
 * Chooses where a hint block goes. Place scores candidate spots built from the safe-area edges and
 * from positions beside, above and below the native box and every panel, while TryKeep reuses an
 * earlier spot when it still fits. Both reject boxes that leave the safe area or come within gap
 * of the native box or a panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CleanLoot
{
    internal static class InventoryHintLayout
    {
        internal static bool Place(ScreenBox safe, ScreenBox native, IList<ScreenBox> panels, float width, float height,
            float gap, out ScreenBox result, out float score)
        {
            result = default(ScreenBox); score = float.PositiveInfinity;
            if (width <= 0f || height <= 0f || width > safe.Width || height > safe.Height) return false;
            // Works on a copy, so adding the native box does not change the caller's list.
            var modded = new List<ScreenBox>(panels);
            modded.Add(native);
            var alignedX = Math.Max(safe.X, Math.Min(native.Right - width, safe.Right - width));
            var nativeY = native.Top + gap;
            var xs = new List<float> { alignedX, safe.X, safe.Right - width };
            var ys = new List<float> { nativeY, native.Y - gap - height, safe.Y, safe.Top - height };
            foreach (var p in modded)
            {
                xs.Add(p.X - gap - width); xs.Add(p.Right + gap);
                ys.Add(p.Top + gap); ys.Add(p.Y - gap - height);
            }
            foreach (var x in xs) foreach (var y in ys)
            {
                var candidate = new ScreenBox(x, y, width, height);
                if (candidate.X < safe.X || candidate.Y < safe.Y || candidate.Right > safe.Right || candidate.Top > safe.Top) continue;
                if (modded.Any(p => Overlaps(candidate, p, gap))) continue;
                // Lower is better: vertical distance from the spot just above the native box
                // counts double, and right-edge offset counts a quarter. For example, 40 below
                // with the right edge 100 off scores 80+25=105. On ties, the first candidate found
                // is kept.
                var badness = Math.Abs(y - nativeY) * 2f + Math.Abs(candidate.Right - native.Right) * 0.25f;
                if (badness < score) { score = badness; result = candidate; }
            }
            return !float.IsPositiveInfinity(score);
        }

        // Keeps the previous placement's top-right corner, where the block is anchored, at the new size.
        internal static bool TryKeep(ScreenBox safe, ScreenBox native, IList<ScreenBox> panels, ScreenBox previous,
            float width, float height, float gap, out ScreenBox result)
        {
            var candidate = new ScreenBox(previous.Right - width, previous.Top - height, width, height);
            bool fits = width > 0f && height > 0f && candidate.X >= safe.X && candidate.Y >= safe.Y &&
                        candidate.Right <= safe.Right && candidate.Top <= safe.Top &&
                        !Overlaps(candidate, native, gap) && !panels.Any(p => Overlaps(candidate, p, gap));
            result = fits ? candidate : default(ScreenBox);
            return fits;
        }

        internal static bool Overlaps(ScreenBox a, ScreenBox b, float gap)
        {
            // The comparisons are strict, so a box exactly gap away does not overlap.
            return a.X < b.Right + gap && a.Right > b.X - gap && a.Y < b.Top + gap && a.Top > b.Y - gap;
        }
    }
}
