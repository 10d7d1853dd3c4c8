/*
 * Fits a help panel at the bottom and a tooltip at the top of one lane, each centered horizontally
 * and shrunk uniformly but never enlarged.
 */
using System;
namespace CleanLoot
{
    internal static class ControllerPanelLayout
    {
        internal static void Fit(ScreenBox lane, float helpWidth, float helpHeight,
            float tooltipWidth, float tooltipHeight, float gap, out ScreenBox help, out ScreenBox tooltip)
        {
            var availableWidth = Math.Max(0f, lane.Width);
            var availableHeight = Math.Max(0f, lane.Height);
            var widthScale = helpWidth <= 0f ? 0f : Math.Min(1f, availableWidth / helpWidth);
            var tooltipScale = tooltipWidth <= 0f ? 0f : Math.Min(1f, availableWidth / tooltipWidth);
            var requiredGap = tooltipHeight <= 0f ? 0f : Math.Min(gap, availableHeight);
            var requiredHeight = helpHeight * widthScale + tooltipHeight * tooltipScale;
            // Each is first scaled to the lane width, then by one shared factor so both heights
            // plus the gap fit. For example, a 300×100 lane with help 600×100, tooltip 200×80 and
            // gap 10 gives width scales 0.5 and 1 and heights 50+80=130, so the shared factor is
            // 90/130≈0.69.
            var heightScale = requiredHeight <= 0f ? 1f :
                Math.Min(1f, Math.Max(0f, availableHeight - requiredGap) / requiredHeight);
            widthScale *= heightScale; tooltipScale *= heightScale;
            var scaledHelpWidth = helpWidth * widthScale;
            var scaledTooltipWidth = tooltipWidth * tooltipScale;
            help = new ScreenBox(lane.X + (availableWidth - scaledHelpWidth) * 0.5f, lane.Y,
                scaledHelpWidth, helpHeight * widthScale);
            tooltip = new ScreenBox(lane.X + (availableWidth - scaledTooltipWidth) * 0.5f,
                lane.Top - tooltipHeight * tooltipScale, scaledTooltipWidth, tooltipHeight * tooltipScale);
        }
    }
}
