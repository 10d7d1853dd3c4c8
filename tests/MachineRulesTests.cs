/*
 * These tests cover the batching rules for feeding machines. They check the amount choices offered
 * for a capacity, the per-batch limit, the wait for the level to rise after each dispatch, and
 * reservations held against a queue's free space.
 */
using EasyCraftAndBuildFromOwnChests;
using Xunit;

namespace EasyCraftAndBuildFromOwnChests.Tests;

public class MachineRulesTests
{
    [Fact]
    public void AmountChoicesFollowCapacityAndEndWithMax()
    {
        // Capacity 4 offers 1 and max, 12 adds 5 and 10, and 40 adds 25. Max is int.MaxValue.
        Assert.Equal(new[] { 1, int.MaxValue }, MachineAmounts.ForCapacity(4));
        Assert.Equal(new[] { 1, 5, 10, int.MaxValue }, MachineAmounts.ForCapacity(12));
        Assert.Equal(new[] { 1, 5, 10, 25, int.MaxValue }, MachineAmounts.ForCapacity(40));
    }

    [Fact]
    public void BatchLimitIsFreeSpaceCappedByRequestAndStock()
    {
        // With capacity 40, level 12.3 and 5 the limit is 22, below both request and stock. A full
        // or NaN level gives 0.
        Assert.Equal(22, MachineBatch.Limit(int.MaxValue, 40, 12.3f, 5, 100));
        Assert.Equal(3, MachineBatch.Limit(int.MaxValue, 40, 0, 0, 3));
        Assert.Equal(5, MachineBatch.Limit(5, 40, 0, 0, 100));
        Assert.Equal(0, MachineBatch.Limit(10, 10, 10, 0, 100));
        Assert.Equal(0, MachineBatch.Limit(10, 10, float.NaN, 0, 100));
    }

    [Fact]
    public void BatchWaitsForTheLevelToRiseAndGivesUpAfterThreeSeconds()
    {
        var batch = new MachineBatch { Remaining = 3 };
        // Observe gives 1 when the next item may go and 0 while waiting for a rise. It gives −1
        // once 3 s pass without a rise, here from 3 to 6.
        Assert.Equal(1, batch.Observe(0, 0));
        batch.Dispatched(0, 1);
        Assert.Equal(0, batch.Observe(0, 2));
        Assert.Equal(1, batch.Observe(1, 2.1f));
        batch.Dispatched(1, 3);
        Assert.Equal(-1, batch.Observe(1, 6));
        // After giving up, Remaining is cleared, with 2 of 3 sent.
        Assert.Equal(0, batch.Remaining);
        Assert.Equal(2, batch.Sent);
    }

    [Fact]
    public void QueueReservationsRetireOnRiseOrExpiry()
    {
        var queue = new QueueCapacity();
        // Free is capacity less level less pending reservations: 10 − 4 = 6, then 4 with two
        // pending.
        Assert.Equal(6, queue.Free(4, 10, 0));
        queue.Reserve(0); queue.Reserve(0);
        Assert.Equal(4, queue.Free(4, 10, 1));
        // The level rising by 2 retires both reservations.
        Assert.Equal(4, queue.Free(6, 10, 1));
        Assert.Equal(0, queue.Pending);
        queue.Reserve(1);
        Assert.Equal(3, queue.Free(6, 10, 2));
        // A reservation made at 1 still counts at 2 and has expired by 4.
        Assert.Equal(4, queue.Free(6, 10, 4));
        // Cancel drops what is still pending.
        queue.Reserve(5); queue.Cancel();
        Assert.Equal(0, queue.Pending);
    }
}
