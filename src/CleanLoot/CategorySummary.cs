/*
 * One line of hover text naming categories after a prefix. A chest setting passes each category
 * once and reads "Chest Category: Wood, Ore". Chest contents pass one entry per stack; repeated
 * entries are counted and every name then carries its count, most first: "Contains: Wood ×3, Ore ×1".
 * Four names at most are shown, then "+N more"; nothing at all reads "Contains: nothing".
 */
using System.Collections.Generic;
using System.Linq;

namespace CleanLoot;

internal static class CategorySummary
{
    const int Shown = 4;

    internal static string Describe(IEnumerable<Category> categories, string prefix)
    {
        var counts = categories.GroupBy(c => c).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).ToList();
        if (counts.Count == 0)
            return prefix + "nothing";
        var counted = counts.Any(g => g.Count() > 1);
        var names = counts.Take(Shown).Select(g => counted ? g.Key + " ×" + g.Count() : g.Key.ToString());
        return prefix + string.Join(", ", names) + (counts.Count > Shown ? " +" + (counts.Count - Shown) + " more" : "");
    }
}
