/*
 * A chest's category setting: the chosen Category values as a 17-bit mask, bit i for (Category)i.
 * The empty mask, which is also default, means Any items. LegacyValue is the value for the
 * single-category key of older versions: the category when exactly one is chosen, otherwise -1
 * (unset), so an older reader treats a chest with several categories as Any instead of narrowing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CleanLoot;

internal readonly struct CategorySelection
{
    internal CategorySelection(int mask) { Mask = mask; }

    internal int Mask { get; }
    internal bool Any => Mask == 0;
    internal int Count => Values.Count();
    internal int LegacyValue => Count == 1 ? (int)Values.First() : -1;

    /// <summary>Selected categories in enum order; empty for Any.</summary>
    internal IEnumerable<Category> Values => Enum.GetValues(typeof(Category)).Cast<Category>().Where(Contains);

    internal bool Contains(Category category) => (Mask & (1 << (int)category)) != 0;
    internal bool Accepts(Category category) => Any || Contains(category);

    internal string Label => Any ? "Any items" : string.Join(", ", Values);

    /// <summary>At most two names, then the number of further ones: "Wood, Stone +3".</summary>
    internal string ShortLabel => Count <= 2 ? Label : string.Join(", ", Values.Take(2)) + " +" + (Count - 2);

    public static explicit operator CategorySelection(Category? value) =>
        value is { } category ? new CategorySelection(1 << (int)category) : default;
}
