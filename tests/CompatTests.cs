/*
 * One test checks the mod's links to five other mods, run once before they load and once while
 * they are loaded. It loads them, applies the compatibility patches and checks the effects:
 * butchering no longer leaves a memory, a War Crimes torture thought reaches a Kind pawn, and
 * Hospitality rejects a branded runaway as a guest. It also checks that a returning runaway is
 * reported to Castes and that a drop spot comes from Zones. After the mods are switched off,
 * Siblings.Init runs again and the sibling links report nothing active.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Hospitality.Utilities;
using PrinoLor;
using RimWorld;
using SolvitroCastes;
using SolvitroZones;
using Verse;
using WarCrimesExpanded2;
using Xunit;

namespace PrinoLor.Tests;

public class CompatTests
{
    private static readonly (string id, string name)[] OtherMods =
    {
        ("WarCrimesExpanded2", "War Crimes Expanded 2"), ("Orion.Hospitality", "Hospitality"), ("Smuffle.HarvestOrgansPostMortem", "Harvest Organs Post Mortem"),
        (Siblings.CastesId, "Solvitro Castes"), (Siblings.ZonesId, "Solvitro Zones"),
    };

    /// <summary>The game starts before anything touches the other mods' types, which would load their assembly early.</summary>
    [Fact]
    public void OtherModsAreHookedAndLinkedWhileActive() => HookedAndLinked(TestGame.Start());

    /// <summary>
    /// NoInlining keeps this body, which refers to the other mods' types, compiled separately from
    /// the test method, so it compiles only after TestGame.Start has run.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void HookedAndLinked(Map map)
    {
        Pawn colonist = TestGame.Colonist(map), kind = TestGame.Spawn(map, "Kind", Faction.OfPlayer);
        kind.story.traits.GainTrait(new Trait { def = TraitDefOf.Kind });
        Pawn corpseOf = TestGame.Slave(map, "Dead", null);
        List<Thing> ingredients = new List<Thing> { new Corpse { InnerPawn = corpseOf } };
        // Before the other mods load, making products from a corpse gives the colonist exactly one
        // memory, which is then cleared.
        GenRecipe.MakeRecipeProducts(new RecipeDef(), colonist, ingredients, null);
        Assert.Single(colonist.needs.mood.thoughts.memories.Memories);
        colonist.needs.mood.thoughts.memories.Memories.Clear();

        foreach (var (id, name) in OtherMods) LoadedModManager.LoadOtherMod(id, name);
        try
        {
            Assert.Equal(3, Compat.Apply(PrinoLorStartup.Harmony));
            Siblings.Init();
            WCE2_ThoughtHelper.WCE2_GiveThoughtsForPawnTortured(TestGame.Slave(map, "Ann", null), colonist);
            GenRecipe.MakeRecipeProducts(new RecipeDef(), colonist, ingredients, null);
            Assert.Empty(colonist.needs.mood.thoughts.memories.Memories);
            Assert.Contains(kind.needs.mood.thoughts.memories.Memories, m => m.def == WCE2_ThoughtHelper.Tortured);

            Faction outlanders = TestGame.AddFaction("Outlanders");
            // A fixed one-day delay and a return chance of 1 make the runaway's return certain and
            // bounded in ticks.
            PrinoLorMod.Settings.returnDelayMinDays = PrinoLorMod.Settings.returnDelayMaxDays = 1;
            PrinoLorMod.Settings.returnChance = 1f;
            Pawn runaway = TestGame.Slave(map, "Bob", outlanders), free = TestGame.Spawn(map, "Free", outlanders);
            BrandUtility.Brand(runaway, Faction.OfPlayer);
            runaway.ExitMap();
            free.ExitMap();
            Assert.False(SpawnGroupUtility.ValidGuest(runaway));
            Assert.True(SpawnGroupUtility.ValidGuest(free));
            while (!runaway.Spawned) Find.TickManager.DoSingleTick();
            Assert.DoesNotContain(CastesApi.Joined, j => j.pawn == runaway);
            Find.TickManager.DoSingleTick();
            Assert.Equal((runaway, Siblings.ReasonRunawayReturned), CastesApi.Joined.Last());

            Siblings.CastesHintJoinReason(runaway, "bought");
            Assert.Equal("bought", CastesApi.JoinReasonHints[runaway]);
            ZonesApi.DropZones[map] = new List<IntVec3> { new IntVec3(3, 4) };
            Assert.True(Siblings.ZonesTryFindDropSpot(map, runaway, out IntVec3 cell));
            Assert.Equal(new IntVec3(3, 4), cell);
            Assert.Equal("Solvitro Castes v2, Solvitro Zones v1", Siblings.Describe());
        }
        finally
        {
            // Deactivating the mods and calling Siblings.Init again resets the sibling links, as
            // the checks after the block show.
            foreach (var (id, _) in OtherMods) ModLister.SetActive(id, false);
            Siblings.Init();
        }
        Assert.Equal("none active", Siblings.Describe());
        Assert.False(Siblings.ZonesTryFindDropSpot(map, colonist, out _));
    }
}
