/*
 * Names the categories, group orderings and sort keys that the loot sorter chooses between.
 */
namespace CleanLoot
{
    internal enum Category
    {
        Wood, Stone, Ore, Metal, Seeds, Food, Mead, Materials, Ammo, Weapons, Armor, Tools, Utility, Trophies, Valuables, Quest, Other
    }

    internal enum GroupOrder
    {
        MaterialsFirst,
        GearFirst
    }

    internal enum SortKey
    {
        Name,
        Amount,
        Quality,
        Type
    }
}
