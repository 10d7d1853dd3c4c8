/*
 * Unit tests for the sharing rules, run against plain data objects with no game session.
 * SharingPolicy.Edit checks a builder's member list against a small registry and returns a new
 * chest record. SharingRecord.Bind checks a replicated record against the chest's builder and
 * network ID. SharingRoster turns member keys into display names.
 */
using System;
using System.Collections.Generic;
using EasyCraftAndBuildFromOwnChests;
using Xunit;

namespace EasyCraftAndBuildFromOwnChests.Tests;

public class SharingRulesTests
{
    /// <summary>
    /// Each person's key is the string form of their character number. Tests below rely on that to
    /// match builders and members.
    /// </summary>
    static ShareDatabase Db() => new ShareDatabase { people = new List<SharePerson> {
        new SharePerson { key = "11", name = "Ann", character = 11 },
        new SharePerson { key = "22", name = "Bo", character = 22 },
        new SharePerson { key = "33", name = "Cy", character = 33 } } };

    [Fact]
    public void EditKeepsOnlyOtherRegisteredPlayersSortedAndRaisesRevision()
    {
        var db = Db();
        var actor = db.people[0];
        // The arguments are the chest ID, the builder's character, the acting person, the revision
        // the editor last saw, and the chosen members. From 33, 11, 22, 33, the actor's own 11 and
        // the repeated 33 are dropped, leaving 22 and 33 in sorted order.
        var chest = SharingPolicy.Edit(db, "c1", 11, actor, 0, new[] { "33", "11", "22", "33" });
        Assert.Equal(new[] { "22", "33" }, chest.members);
        Assert.Equal(1, chest.revision);
        Assert.Equal("11", chest.owner);
    }

    [Fact]
    public void EditRefusesOthersTooManyStaleAndUnknown()
    {
        var db = Db();
        var actor = db.people[0];
        Assert.Equal("Only the original builder can manage sharing.",
            Assert.Throws<InvalidOperationException>(() => SharingPolicy.Edit(db, "c1", 22, actor, 0, new string[0])).Message);
        // The 65 IDs are not registered either, yet the size error is the one raised. So the count
        // is checked before registration.
        var many = new string[65];
        for (int i = 0; i < many.Length; i++) many[i] = (100 + i).ToString();
        Assert.Equal("Select at most 64 players.",
            Assert.Throws<InvalidOperationException>(() => SharingPolicy.Edit(db, "c1", 11, actor, 0, many)).Message);
        // Storing the result puts c1 at revision 1. The next edit still claims revision 0, so it
        // is stale.
        db.chests.Add(SharingPolicy.Edit(db, "c1", 11, actor, 0, new[] { "22" }));
        Assert.Equal("Sharing changed. Reopen the list before saving.",
            Assert.Throws<InvalidOperationException>(() => SharingPolicy.Edit(db, "c1", 11, actor, 0, new[] { "33" })).Message);
        // A new chest ID avoids the stale check, so only the unregistered 44 can fail.
        Assert.Equal("A selected player is not registered on this world.",
            Assert.Throws<InvalidOperationException>(() => SharingPolicy.Edit(db, "c2", 11, actor, 0, new[] { "44" })).Message);
    }

    [Fact]
    public void RecordBindsOnlyToItsBuilderWithValidMembers()
    {
        // Each record is made by character 11 with owner 11 at revision 2. Only the members vary.
        ShareChest Record(params string[] members) => new ShareChest { owner = "11", creator = 11, revision = 2, members = members };
        // Bind takes the record, the chest's network ID and the character that built the chest. On
        // success the reason stays null.
        Assert.True(SharingRecord.Bind(Record("22", "33"), "7:9", 11, out var reason));
        Assert.Null(reason);
        // The record's creator 11 does not match the builder 22.
        Assert.False(SharingRecord.Bind(Record("22"), "7:9", 22, out reason));
        Assert.Equal("builder mismatch or not replicated", reason);
        var forged = Record(); forged.owner = "22"; // CanUse grants the owner, so 22 would get access
        Assert.False(SharingRecord.Bind(forged, "7:9", 11, out reason));
        Assert.Equal("owner does not match builder", reason);
        // A recipient may appear only once.
        Assert.False(SharingRecord.Bind(Record("22", "22"), "7:9", 11, out reason));
        Assert.Equal("invalid or duplicate recipient ID", reason);
        // A leading zero makes the ID invalid even though it names the same number as 22.
        Assert.False(SharingRecord.Bind(Record("022"), "7:9", 11, out reason));
        // An empty network ID fails before the record can be tied to a chest.
        Assert.False(SharingRecord.Bind(Record("22"), "", 11, out reason));
        Assert.Equal("chest network identity unavailable", reason);
        var bound = Record("22");
        SharingRecord.Bind(bound, "7:9", 11, out _);
        // A successful bind copies the network ID into the record's id.
        Assert.Equal("7:9", bound.id);
    }

    [Fact]
    public void RosterNamesMembersAndPrefersRealNames()
    {
        // The chest carries only a placeholder name for 22 and no entry at all for 44.
        var chest = new ShareChest { members = new[] { "22", "44" },
            players = new[] { new SharePerson { key = "22", character = 22, name = "Player 22 (name not yet known)" } } };
        var known = new[] { new SharePerson { key = "22", character = 22, name = "Bo" },
            new SharePerson { key = "5", character = 6, name = "Mismatch" } };
        var people = SharingRoster.ForChest(known, chest);
        // Results follow the member order. The registered name Bo replaces the chest's
        // placeholder, and 44, known nowhere, gets a generated placeholder.
        Assert.Equal(new[] { "Bo", "Player 44 (name not yet known)" }, Array.ConvertAll(people, p => p.name));
        // A chest with no members is reported as private.
        Assert.Equal("Private (only you)", SharingRoster.Names(known, new ShareChest()));
    }
}
