/*
 * Checks how trader slave stock gets branded and how it is set to join the buyer, using both the
 * stock generator and the per-pawn PostGeneratedForTrader hook. PrinoLorMod.Settings is static, so
 * each check reads whatever values the lines above it set. Single pawns fed to the hook let one
 * condition vary at a time.
 */
using System.Collections.Generic;
using System.Linq;
using PrinoLor;
using RimWorld;
using Verse;
using Xunit;

namespace PrinoLor.Tests;

public class TraderStockTests
{
    /// <summary>
    /// Builds a trader kind with one slave generator of four pawns; a null slaves argument leaves
    /// its pawn kind unset.
    /// </summary>
    private static TraderKindDef Kind(string defName, PawnKindDef slaves = null) =>
        new TraderKindDef { defName = defName, stockGenerators = { new StockGenerator_Slaves { slaveKindDef = slaves, count = 4 } } };

    /// <summary>
    /// Generates stock at tile 0; Cast throws if any item is not a Pawn.
    /// </summary>
    private static List<Pawn> Stock(TraderKindDef kind, Faction faction) => ThingSetMaker_TraderStock.Generate(kind, 0, faction).Cast<Pawn>().ToList();

    [Fact]
    public void TraderSlavesAreBrandedForTheTradersFactionOrAnother()
    {
        Map map = TestGame.Start();
        Faction slavers = TestGame.AddFaction("Slavers"), outlanders = TestGame.AddFaction("Outlanders");
        // A chance of 1 makes branding certain, so every eligible pawn must be branded.
        PrinoLorMod.Settings.traderBrandChance = 1f;
        Assert.All(Stock(Kind("Slaver"), slavers), p => Assert.Same(slavers, p.BrandOf().owner));
        // When the trader is the player's faction, the brand owner must differ from the pawn's
        // faction and be one of the two added factions.
        Assert.All(Stock(Kind("Slaver"), Faction.OfPlayer), p =>
        {
            Assert.NotSame(p.Faction, p.BrandOf().owner);
            Assert.Contains(p.BrandOf().owner, new[] { slavers, outlanders });
        });

        // These stay unbranded even at chance 1: colonist pawn kind, the RD_PawnTrader kind, a
        // nine-year-old, and colonist-kind stock joining as a slave.
        Assert.All(Stock(Kind("Slaver", PawnKindDefOf.Colonist), slavers), p => Assert.False(p.IsBranded()));
        Assert.All(Stock(Kind("RD_PawnTrader"), slavers), p => Assert.False(p.IsBranded()));
        Pawn child = PawnGenerator.GeneratePawn(PawnKindDefOf.Slave, outlanders);
        child.ageTracker.ageBiologicalYears = 9;
        child.PostGeneratedForTrader(Kind("Slaver"), 0, slavers);
        Assert.False(child.IsBranded());
        Pawn otherStock = PawnGenerator.GeneratePawn(PawnKindDefOf.Colonist, outlanders);
        otherStock.guest.joinStatus = JoinStatus.JoinAsSlave;
        otherStock.PostGeneratedForTrader(Kind("Slaver"), 0, slavers);
        Assert.False(otherStock.IsBranded());

        PrinoLorMod.Settings.traderBrandChance = 0f;
        Assert.All(Stock(Kind("Slaver"), slavers), p => Assert.False(p.IsBranded()));
        PrinoLorMod.Settings.traderBrandChance = 1f;
        // With Ideology off, nothing is branded regardless of the chance.
        ModsConfig.IdeologyActive = false;
        Assert.All(Stock(Kind("Slaver"), slavers), p => Assert.False(p.IsBranded()));
    }

    [Fact]
    public void DefaultPurchaseModeSetsHowStockPawnsJoin()
    {
        Map map = TestGame.Start();
        Faction slavers = TestGame.AddFaction("Slavers");
        PrinoLorMod.Settings.traderBrandChance = 0f;
        Assert.All(Stock(Kind("Slaver"), slavers), p => Assert.Equal(JoinStatus.JoinAsSlave, p.guest.joinStatus));
        Assert.All(Stock(Kind("Slaver", PawnKindDefOf.Colonist), slavers), p => Assert.Equal(JoinStatus.JoinAsColonist, p.guest.joinStatus));

        // The mode overrides the pawn kind in either direction.
        PrinoLorMod.Settings.defaultPurchaseMode = PrinoLorSettings.PurchaseAlwaysSlave;
        Assert.All(Stock(Kind("Slaver", PawnKindDefOf.Colonist), slavers), p => Assert.Equal(JoinStatus.JoinAsSlave, p.guest.joinStatus));

        PrinoLorMod.Settings.defaultPurchaseMode = PrinoLorSettings.PurchaseAlwaysColonist;
        Assert.All(Stock(Kind("Slaver"), slavers), p => Assert.Equal(JoinStatus.JoinAsColonist, p.guest.joinStatus));
        // Non-recruitable pawns stay JoinAsSlave under always-colonist; the caravan arrival
        // reapplies the mode, so only stubborn, made recruitable, switches.
        Pawn stubborn = PawnGenerator.GeneratePawn(PawnKindDefOf.Slave, slavers), kept = PawnGenerator.GeneratePawn(PawnKindDefOf.Slave, slavers);
        stubborn.guest.recruitable = kept.guest.recruitable = false;
        stubborn.PostGeneratedForTrader(Kind("Slaver"), 0, slavers);
        kept.PostGeneratedForTrader(Kind("Slaver"), 0, slavers);
        Assert.Equal(JoinStatus.JoinAsSlave, stubborn.guest.joinStatus);
        stubborn.guest.recruitable = true;
        IncidentWorker_TraderCaravanArrival.TryExecute(map, slavers, new List<Pawn> { stubborn, kept });
        Assert.Equal(JoinStatus.JoinAsColonist, stubborn.guest.joinStatus);
        Assert.Equal(JoinStatus.JoinAsSlave, kept.guest.joinStatus);
    }
}
