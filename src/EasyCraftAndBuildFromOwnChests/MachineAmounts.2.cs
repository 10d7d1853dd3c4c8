/*
 * Builds the quantity choices offered for a machine: each preset of 1, 5, 10 and 25 that fits the
 * maximum, then int.MaxValue as the last entry.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EasyCraftAndBuildFromOwnChests
{
    internal static class MachineAmounts
    {
        internal static int[] ForCapacity(int maximum)
        {
            List<int> result = new List<int>();
            foreach (int amount in new[] { 1, 5, 10, 25 }) if (amount <= maximum) result.Add(amount);
            result.Add(int.MaxValue);
            return result.ToArray();
        }
    }
}
