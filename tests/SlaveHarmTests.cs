/*
 * Checks that harm done to colony slaves by the colony does not give colonists bad moods while
 * suppression is on. Only ordinary colonists are spared: kind pawns, non-violent pawns, the
 * victim's relatives and the victim still get their thoughts. The tests cover execution, organ
 * harvest, burns, banishment, scarring, blinding, failed branding surgery, selling, gifting, and
 * gibbet cages. They also cover the relation-grief and suppression settings, pawns counted as
 * slaves by the player's brand, and the death-preview text.
 */
using System.Collections.Generic;
using System.Linq;
using PrinoLor;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Xunit;

namespace PrinoLor.Tests;

public class SlaveHarmTests
{
    private static List<Thought_Memory> Memories(Pawn p) => p.needs.mood.thoughts.memories.Memories;

    /// <summary>
    /// Returns four colonists for the exemptions: an ordinary one (labelled "Colonist"), one with
    /// the Kind trait, one whose work tags exclude violence, and one to be made the victim's
    /// sibling.
    /// </summary>
    private static (Pawn ordinary, Pawn kind, Pawn nonViolent, Pawn relative) Colonists(Map map)
    {
        Pawn kind = TestGame.Spawn(map, "Kind", Faction.OfPlayer), nonViolent = TestGame.Spawn(map, "Meek", Faction.OfPlayer);
        kind.story.traits.GainTrait(new Trait { def = TraitDefOf.Kind });
        nonViolent.disabledWorkTags = WorkTags.Violent;
        return (TestGame.Colonist(map), kind, nonViolent, TestGame.Spawn(map, "Sister", Faction.OfPlayer));
    }

    private static Pawn Victim(Map map, Pawn relative)
    {
        Pawn slave = TestGame.Slave(map, "Ann", TestGame.AddFaction("Outlanders"));
        // A sibling relation with importance 1 is what makes the relative a grieving kin pawn.
        relative.relations.AddDirectRelation(new PawnRelationDef { defName = "Sibling", importance = 1f }, slave);
        return slave;
    }

    [Fact]
    public void ExecutionOfASlaveSparesOnlyOrdinaryColonists()
    {
        Map map = TestGame.Start();
        var (ordinary, kind, nonViolent, relative) = Colonists(map);
        Pawn ann = Victim(map, relative);
        ThoughtUtility.GiveThoughtsForPawnExecuted(ann, ordinary, PawnExecutionKind.GenericBrutal);
        Assert.Empty(Memories(ordinary));
        // The kind, non-violent and related colonists, and the executed slave herself, each get
        // exactly one memory while the ordinary colonist gets none.
        Assert.All(new[] { kind, nonViolent, relative, ann }, p => Assert.Single(Memories(p)));

        PrinoLorMod.Settings.keepRelationGrief = false;
        // With relation grief off, organ harvest adds nothing even to the sibling, who keeps only
        // the earlier memory.
        ThoughtUtility.GiveThoughtsForPawnOrganHarvested(ann, ordinary);
        Assert.Single(Memories(relative));
        PrinoLorMod.Settings.suppressSlaveHarmMood = false;
        ThoughtUtility.GiveThoughtsForPawnExecuted(ann, ordinary, PawnExecutionKind.GenericBrutal);
        Assert.Single(Memories(ordinary));

        PrinoLorMod.Settings.suppressSlaveHarmMood = true;
        Pawn branded = TestGame.Spawn(map, "Branded", TestGame.AddFaction("Pirates"));
        // A pawn of a pirate faction who carries the player's brand is treated like a colony
        // slave, so the ordinary colonist still has one memory after the execution.
        BrandUtility.Brand(branded, Faction.OfPlayer);
        ThoughtUtility.GiveThoughtsForPawnExecuted(branded, kind, PawnExecutionKind.GenericBrutal);
        Assert.Single(Memories(ordinary));
        // A free member of the colony is not covered, and the ordinary colonist's memory count
        // rises to 2.
        ThoughtUtility.GiveThoughtsForPawnExecuted(TestGame.Spawn(map, "Free", Faction.OfPlayer), kind, PawnExecutionKind.GenericBrutal);
        Assert.Equal(2, Memories(ordinary).Count);
    }

    [Fact]
    public void EveryHarmByTheColonyIsSparedButADeathByOthersIsNot()
    {
        Map map = TestGame.Start();
        Pawn ordinary = TestGame.Colonist(map);
        ordinary.genes.xenotypeName = "Hussar";
        Faction traders = TestGame.AddFaction("Traders");
        Pawn Slave() => TestGame.Slave(map, "Slave", traders);

        ThoughtUtility.GiveThoughtsForPawnOrganHarvested(Slave(), ordinary);
        Pawn killed = Slave();
        killed.genes.xenotypeName = "Hussar";
        // A slave burned to death by a colonist, with both sharing one xenotype, must still leave
        // the ordinary colonist unmoved.
        killed.Kill(new DamageInfo(DamageDefOf.Burn, 20f, ordinary));
        PawnDiedOrDownedThoughtsUtility.TryGiveThoughts(Slave(), null, PawnDiedOrDownedThoughtsKind.Banished);
        Find.HistoryEventsManager.RecordEvent(new HistoryEvent(HistoryEventDefOf.GotScarified, Slave().Named(HistoryEventArgsNames.Doer)));
        Find.HistoryEventsManager.RecordEvent(new HistoryEvent(HistoryEventDefOf.GotBlinded, Slave().Named(HistoryEventArgsNames.Doer)));

        // A fail chance of 1 makes the branding surgery always fail, so the failed-surgery path is
        // covered.
        Recipe_Surgery.FailChance = 1f;
        new Bill(DefDatabase<RecipeDef>.GetNamed("PrinoLor_BrandSlave")).Finish(Slave(), ordinary);

        Settlement settlement = new Settlement { faction = traders, traderKind = new TraderKindDef { stockGenerators = { new StockGenerator_BuySlaves() } } };
        Pawn sold = Slave();
        TradeSession.SetupWith(settlement, ordinary);
        // A count of -1 means the player sells this slave to the settlement, as the faction check
        // below confirms.
        TradeSession.deal.tradeables.Single(t => t.AnyThing == sold).CountToTransfer = -1;
        TradeSession.deal.TryExecute();
        Assert.Same(traders, sold.Faction);
        Pawn gift = TestGame.Slave(map, "Gift", TestGame.AddFaction("Tribe"));
        // A slave of another faction is delivered by transporter as a gift to the settlement.
        new TransportersArrivalAction_GiveGift(settlement).Arrived(new List<ActiveTransporterInfo> { new ActiveTransporterInfo { innerContainer = { gift } } }, 0);

        Pawn hanged = Slave();
        hanged.Kill(new DamageInfo(new DamageDef { defName = "ExecutionCut", execution = true }, 99f));
        GenSpawn.Spawn(new Building_GibbetCage { corpse = new Corpse { InnerPawn = hanged } }, map.Center, map);
        PawnObserver.ObserveSurroundingThings(ordinary);
        // Joining the def names makes a failure show which thoughts slipped through, rather than
        // just a count.
        Assert.Equal("", string.Join(",", Memories(ordinary).Select(m => m.def.defName)));
        PrinoLorMod.Settings.suppressSlaveHarmMood = false;
        PawnObserver.ObserveSurroundingThings(ordinary);
        // Once suppression is off, the same gibbet cage gives the observed-gibbet thought.
        Assert.Contains(Memories(ordinary), m => m.def == ThoughtDefOf.ObservedGibbetCage);

        Slave().Kill(new DamageInfo(DamageDefOf.Burn, 20f, TestGame.Spawn(map, "Raider", traders)));
        // A slave killed by a member of the trader faction, not the colony, gives the ordinary
        // colonist a colonist-died memory.
        Assert.Contains(Memories(ordinary), m => m.def == ThoughtDefOf.KnowColonistDied);
    }

    [Fact]
    public void DeathPreviewLeavesOutWhatWouldBeSparedOnly()
    {
        Map map = TestGame.Start();
        var (ordinary, kind, _, relative) = Colonists(map);
        Pawn ann = Victim(map, relative);
        DamageInfo execution = new DamageInfo(new DamageDef { defName = "ExecutionCut", execution = true }, 99f);
        // Builds the mood list the game shows before an execution, with the two given headings for
        // individual and all-colonist thoughts.
        string preview = PawnDiedOrDownedThoughtsUtility.BuildMoodThoughtsListString(ann, execution, PawnDiedOrDownedThoughtsKind.Died, "Individual:", "All:");
        Assert.DoesNotContain("Colonist:", preview);
        Assert.Contains("Kind: Colonist died", preview);
        Assert.Contains("Sister: Colonist died", preview);
        // The ordinary colonist's line and the all-colonist lost line are left out; the kind
        // colonist and the sister keep theirs.
        Assert.DoesNotContain("Colonist lost", preview);

        ann.Kill(execution);
        Assert.Contains(Memories(kind), m => m.def == ThoughtDefOf.ColonistLost);
        Assert.Empty(Memories(ordinary));
    }
}
