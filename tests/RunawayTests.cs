/*
 * Exercises runaway tracking for slaves that leave the map. A slave with the colony's brand who
 * walks off alone is queued with a finder faction and is brought back once the configured delay
 * has passed. The tests check how the pawn comes back, that the entry survives a save and load,
 * how a hostile or defeated finder is replaced, and which exits are never tracked. Each test pins
 * the return delay through Settings and then advances the game tick by tick with Days.
 */
using System.IO;
using System.Linq;
using PrinoLor;
using RimWorld;
using RimWorld.Planet;
using RimWorld.QuestGen;
using Verse;
using Xunit;

namespace PrinoLor.Tests;

public class RunawayTests
{
    /// <summary>
    /// Makes a colony slave taken from `from`, and brands it for `brandOwner` unless that is null,
    /// so tests can build unbranded runaways too.
    /// </summary>
    private static Pawn Runaway(Map map, string name, Faction from, Faction brandOwner)
    {
        Pawn slave = TestGame.Slave(map, name, from);
        if (brandOwner != null) BrandUtility.Brand(slave, brandOwner);
        return slave;
    }

    /// <summary>
    /// Runs single ticks rather than skipping ahead, so anything that fires on a tick gets its
    /// chance. The bound is compared as a float: Days(1.9f) runs 1.9 × TicksPerDay ticks, and a
    /// later Days(0.1f) makes up the rest of two days.
    /// </summary>
    private static void Days(float days)
    {
        for (int i = 0; i < days * GenDate.TicksPerDay; i++) Find.TickManager.DoSingleTick();
    }

    /// <summary>
    /// Sets the shortest and longest return delay to the same value so the return day is fixed. The
    /// chance defaults to 1, which makes every eligible runaway tracked.
    /// </summary>
    private static void Settings(int days, float chance = 1f)
    {
        PrinoLorMod.Settings.returnDelayMinDays = PrinoLorMod.Settings.returnDelayMaxDays = days;
        PrinoLorMod.Settings.returnChance = chance;
    }

    [Fact]
    public void BrandedRunawayIsWalkedBackByATribeAfterTheDelay()
    {
        Map map = TestGame.Start();
        Faction tribe = TestGame.AddFaction("Tribe", TechLevel.Neolithic);
        Settings(2);
        Pawn ann = Runaway(map, "Ann", tribe, Faction.OfPlayer);
        // Puts Ann in Execute mode so the test can show that a returned slave comes back set to
        // Suppress.
        ann.guest.slaveInteractionMode = SlaveInteractionModeDefOf.Execute;
        ThingWithComps knife = new ThingWithComps { def = new ThingDef { defName = "Knife", label = "knife" } };
        ann.equipment.AddEquipment(knife);

        ann.ExitMap();
        // Leaving the map alone with the player's brand is the event that queues the runaway.
        Assert.True(GameComponent_SolvitroRunaways.IsPending(ann));
        Assert.Equal("Ann has run away. Tribe will look for the runaway.", Messages.Shown.Last().text);
        // At 1.9 of the 2 configured days she must still be away, which shows the return waits for
        // the full delay.
        Days(1.9f);
        Assert.False(ann.Spawned);
        Days(0.1f);

        Assert.True(ann.Spawned && ann.IsSlaveOfColony);
        Assert.Same(tribe, ann.SlaveFaction);
        Assert.Same(SlaveInteractionModeDefOf.Suppress, ann.guest.slaveInteractionMode);
        // The neolithic tribe walks her in, so she must stand on one of the four edge rows or
        // columns of the map.
        Assert.True(ann.Position.x == 0 || ann.Position.z == 0 || ann.Position.x == map.sizeX - 1 || ann.Position.z == map.sizeZ - 1);
        // The knife she carried ends up on the same map, not lost with her trip.
        Assert.Same(map, knife.Map);
        Assert.Equal("Ann returned", Find.LetterStack.letters.Last().label);
        Assert.False(GameComponent_SolvitroRunaways.IsPending(ann));
    }

    [Fact]
    public void RunawaySavedAndLoadedWhilePendingStillReturnsByPod()
    {
        Map map = TestGame.Start();
        Faction outlanders = TestGame.AddFaction("Outlanders");
        Settings(3);
        // Outlanders send her back by pod, unlike the walking tribe in the test above.
        Pawn ann = Runaway(map, "Ann", outlanders, Faction.OfPlayer);
        ThingDef gun = new ThingDef { defName = "Gun", label = "gun" };
        // The gun def is added to the database so the saved equipment can be matched to its def on
        // load. The final assert then finds a thing of that def on the map.
        DefDatabase<ThingDef>.Add(gun);
        ann.equipment.AddEquipment(new ThingWithComps { def = gun });
        ann.ExitMap();
        Days(1);
        string save = Path.GetTempFileName();
        GameDataSaveLoader.SaveGame(save);
        Game game = GameDataSaveLoader.LoadGame(save);
        Pawn loaded = game.worldPawns.AllPawnsAlive.Single(p => p.LabelShort == "Ann");
        // After the load, the pending entry and the world pawn it points to must both still exist.
        // Being forcefully kept stops the world pawn list from discarding her while she is away.
        Assert.True(GameComponent_SolvitroRunaways.IsPending(loaded));
        Assert.Contains(loaded, game.worldPawns.ForcefullyKeptPawns);
        Days(1.9f);
        Assert.False(loaded.Spawned);
        Days(0.1f);
        Assert.True(loaded.Spawned && loaded.IsSlaveOfColony);
        Assert.Same(game.maps[0], loaded.Map);
        // A pod return lands within one cell of the map centre on both axes.
        Assert.True(System.Math.Abs(loaded.Position.x - game.maps[0].Center.x) <= 1 && System.Math.Abs(loaded.Position.z - game.maps[0].Center.z) <= 1);
        Assert.Contains(game.maps[0].things, t => t.def == gun);
    }

    [Fact]
    public void HostileOrGoneFinderHandsOverToAnother()
    {
        Map map = TestGame.Start();
        Faction first = TestGame.AddFaction("First"), second = TestGame.AddFaction("Second");
        Settings(1);
        // Ann has no origin faction, so either First or Second may become the finder. The message
        // she leaves with names the one that was picked.
        Pawn ann = Runaway(map, "Ann", null, Faction.OfPlayer);
        ann.ExitMap();
        Faction finder = Messages.Shown.Last().text.Contains("First") ? first : second;
        // Turning the finder hostile before the day is up must hand the job to the other faction,
        // which the return letter then names.
        finder.SetHostileTo(Faction.OfPlayer, true);
        Days(1);
        Assert.True(ann.Spawned);
        Assert.Contains((finder == first ? second : first).Name, Find.LetterStack.letters.Last().text);

        // His own faction found him, and is defeated before he is due.
        Faction third = TestGame.AddFaction("Third");
        Pawn bob = Runaway(map, "Bob", third, Faction.OfPlayer);
        bob.ExitMap();
        Assert.Contains("Third", Messages.Shown.Last().text);
        // Here the finder is Bob's own faction. It is defeated before his day comes, yet he still
        // returns and the letter does not name Third.
        third.defeated = true;
        Days(1);
        Assert.True(bob.Spawned);
        Assert.DoesNotContain("Third", Find.LetterStack.letters.Last().text);
    }

    [Fact]
    public void RunawayToAHostileFactionOrAFailedRollIsNotTracked()
    {
        Map map = TestGame.Start();
        Faction pirates = TestGame.AddFaction("Pirates"), outlanders = TestGame.AddFaction("Outlanders");
        pirates.SetHostileTo(Faction.OfPlayer, true);
        Settings(1);
        // A slave whose origin faction is hostile to the colony is kept by that faction and is
        // never queued.
        Pawn ann = Runaway(map, "Ann", pirates, Faction.OfPlayer);
        ann.ExitMap();
        Assert.False(GameComponent_SolvitroRunaways.IsPending(ann));
        Assert.Equal("Ann fled to Pirates, who will keep the runaway.", Find.LetterStack.letters.Last().text);

        // A chance of 0 means the roll always fails: Bob is not tracked and the message says he is
        // gone for good.
        Settings(1, chance: 0f);
        Pawn bob = Runaway(map, "Bob", outlanders, Faction.OfPlayer);
        bob.ExitMap();
        Assert.False(GameComponent_SolvitroRunaways.IsPending(bob));
        Assert.Equal("Bob has run away and is gone for good.", Messages.Shown.Last().text);
        Settings(1);
        // With returns switched off, even a branded runaway who passes the roll is not tracked.
        PrinoLorMod.Settings.returnRunaways = false;
        Pawn cid = Runaway(map, "Cid", outlanders, Faction.OfPlayer);
        cid.ExitMap();
        Assert.False(GameComponent_SolvitroRunaways.IsPending(cid));
    }

    [Fact]
    public void OnlyPlayerBrandedSlavesLeavingAloneAreRunaways()
    {
        Map map = TestGame.Start();
        Faction outlanders = TestGame.AddFaction("Outlanders");
        Settings(1);
        Pawn unbranded = Runaway(map, "Ann", outlanders, null), otherBrand = Runaway(map, "Bob", outlanders, outlanders);
        Pawn withCaravan = Runaway(map, "Cid", outlanders, Faction.OfPlayer);
        unbranded.ExitMap();
        otherBrand.ExitMap();
        // Leaving to join or form a caravan is not running away, even with the player's brand.
        withCaravan.ExitMap(allowedToJoinOrCreateCaravan: true);
        Assert.All(new[] { unbranded, otherBrand, withCaravan }, p => Assert.False(GameComponent_SolvitroRunaways.IsPending(p)));
    }

    [Fact]
    public void CaravanSlavesRunWhenTheLastOwnerDiesAndArePassedOverWhilePending()
    {
        Map map = TestGame.Start();
        TestGame.AddFaction("Outlanders");
        Settings(5);
        Pawn owner = TestGame.Spawn(map, "Bob", Faction.OfPlayer), ann = Runaway(map, "Ann", null, Faction.OfPlayer);
        // Both pawns join a caravan first. Killing Bob, the only owner, must turn Ann into a
        // runaway.
        owner.ExitMap(allowedToJoinOrCreateCaravan: true);
        ann.ExitMap(allowedToJoinOrCreateCaravan: true);
        owner.Kill(null);
        Assert.True(GameComponent_SolvitroRunaways.IsPending(ann));

        // A redress chance of 1 makes the generator try to reuse existing pawns. A pending runaway
        // must never be chosen, and neither may the quest pawn picker take her.
        PawnGenerator.RedressChance = 1f;
        Assert.NotSame(ann, PawnGenerator.GeneratePawn(PawnKindDefOf.Colonist));
        Assert.Null(new QuestNode_GetPawn().GetPawn());
        // Five days matches the delay set above, so she returns even though she started from a
        // caravan.
        Days(5);
        Assert.True(ann.Spawned);
    }
}
