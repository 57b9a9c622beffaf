/*
 * Checks how the mod changes trader kinds. TraderBuyers.Apply adds the mod's slave-buying stock to
 * ordinary trader kinds and to visitor kinds when enabled. It leaves alone kinds that already
 * stock slaves, and it changes whether slave stocks follow the colony-size rule. Writing settings
 * applies the changes again. The other tests cover anti-slavery traders who refuse the colony's
 * captives with a tooltip, and the settings notes shown while Everybody Buys Slaves or Hospitality
 * are active.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PrinoLor;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Xunit;

namespace PrinoLor.Tests;

public class TraderBuyersTests
{
    /// <summary>A trader's stock of goods that are not people.</summary>
    private class StockGenerator_Goods : StockGenerator
    {
        public override IEnumerable<Thing> GenerateThings(int forTile, Faction faction = null) => Enumerable.Empty<Thing>();
        public override bool HandlesThingDef(ThingDef thingDef) => thingDef.category != ThingCategory.Pawn;
    }

    private static TraderKindDef Kind(string defName, StockGenerator generator)
    {
        TraderKindDef kind = new TraderKindDef { defName = defName, stockGenerators = { generator } };
        DefDatabase<TraderKindDef>.Add(kind);
        return kind;
    }

    /// <summary>
    /// Counts the mod's buyer generators on a kind. A result of 1 after two Apply calls shows Apply
    /// does not add twice.
    /// </summary>
    private static int Ours(TraderKindDef kind) => kind.stockGenerators.Count(g => g is StockGenerator_SolvitroBuySlaves);

    [Fact]
    public void SettingsDecideWhichTradersBuySlavesAndWhetherSlaveStocksMindColonySize()
    {
        TestGame.Start();
        TraderKindDef bulk = Kind("Bulk", new StockGenerator_Goods()), guest = Kind("Guest", new StockGenerator_Goods()), visitor = Kind("Visitor", new StockGenerator_Goods());
        StockGenerator_Slaves slaves = new StockGenerator_Slaves();
        // Sets the private flag so this slave stock starts out bound by the colony-size rule,
        // which Apply should change.
        AccessTools.FieldRefAccess<StockGenerator_Slaves, bool>(slaves, "respectPopulationIntent") = true;
        TraderKindDef slaver = Kind("Slaver", slaves);
        DefDatabase<FactionDef>.Add(new FactionDef { defName = "Visitors", visitorTraderKinds = new List<TraderKindDef> { visitor } });

        TraderBuyers.Apply();
        TraderBuyers.Apply();
        // Bulk and the visitor kind named by a faction get one buyer; Guest and the kind that
        // already stocks slaves get none.
        Assert.Equal((1, 0, 0, 1), (Ours(bulk), Ours(guest), Ours(slaver), Ours(visitor)));
        Assert.True(bulk.WillTrade(ThingDefOf.Human));
        Assert.Contains(Log.Lines, l => l.text == "[PrinoLor] Trader kinds: 2 now buy captives, 0 stopped, 1 slave stocks changed their colony-size rule.");
        StorytellerUtilityPopulation.PopulationIntent = 0f;
        // At a population intent of 0 the slave stock still generates pawns, because the rule was
        // turned off.
        Assert.NotEmpty(slaves.GenerateThings(0));

        PrinoLorMod.Settings.visitorsBuySlaves = false;
        PrinoLorMod.Settings.slaveStockIgnoresColonySize = false;
        // Writing settings applies them again: the visitor kind loses its buyer, and the slave
        // stock obeys the colony size once more.
        TestGame.Mod.WriteSettings();
        Assert.Equal((1, 0), (Ours(bulk), Ours(visitor)));
        Assert.Empty(slaves.GenerateThings(0));
        PrinoLorMod.Settings.allTradersBuySlaves = false;
        TestGame.Mod.WriteSettings();
        Assert.Equal(0, Ours(bulk));
        Assert.False(bulk.WillTrade(ThingDefOf.Human));
        // The test defs are removed from the shared database so later tests do not see them.
        foreach (TraderKindDef kind in new[] { bulk, guest, visitor, slaver }) DefDatabase<TraderKindDef>.AllDefsListForReading.Remove(kind);
    }

    [Fact]
    public void TradersRejectingSlaveryRefuseTheColonysCaptivesAndSayWhy()
    {
        Map map = TestGame.Start();
        PrinoLorMod.Settings.antiSlaveryTraders = PrinoLorSettings.AntiSlaveryRefuse;
        Faction abolitionists = TestGame.AddFaction("Abolitionists");
        // An ideology that does not approve of slavery makes this faction reject the colony's
        // slaves.
        abolitionists.ideos.ideos.Add(new Ideo { approvesOfSlavery = false });
        Pawn bob = TestGame.Slave(map, "Bob", TestGame.AddFaction("Outlanders")), cid = TestGame.Slave(map, "Cid", abolitionists);
        Settlement trader = new Settlement { faction = abolitionists, traderKind = new TraderKindDef { stockGenerators = { new StockGenerator_BuySlaves() } } };
        TradeSession.SetupWith(trader, TestGame.Colonist(map));
        Tradeable Row(Pawn p) => TradeSession.deal.tradeables.Single(t => t.AnyThing == p);
        Assert.False(Row(bob).TraderWillTrade);
        // Bob, taken from another faction, is refused, while Cid, taken from the abolitionists
        // themselves, is still traded.
        Assert.True(Row(cid).TraderWillTrade);

        // The row is hovered at two x positions, and both must show the same refusal tooltip.
        foreach (float x in new[] { 600f, 470f })
        {
            UIFrame.Begin(x, 110f);
            TradeUI.DrawTradeableRow(new Rect(0f, 100f, 900f, 30f), Row(bob));
            Assert.Equal("Abolitionists rejects slavery and will not trade Bob.", UIFrame.Tooltips.Last());
        }

        // In gift mode the refusal does not apply and Bob can be given.
        TradeSession.SetupWith(trader, TestGame.Colonist(map), giftMode: true);
        Assert.True(Row(bob).TraderWillTrade);
        // With the buy-anyway option the refusal is gone in a normal trade as well.
        PrinoLorMod.Settings.antiSlaveryTraders = PrinoLorSettings.AntiSlaveryBuyAnyway;
        TradeSession.giftMode = false;
        Assert.True(Row(bob).TraderWillTrade);
    }

    [Fact]
    public void SettingsNotesShowWhileEverybodyBuysSlavesAndHospitalityAreActive()
    {
        TestGame.Start();
        TraderKindDef plain = Kind("PlainBuyer", new StockGenerator_BuySlaves());
        ModLister.SetActive(Compat.EverybodyBuysSlaves, true);
        ModLister.SetActive(TraderBuyers.HospitalityPackageId, true);
        try
        {
            TraderBuyers.Apply();
            UIFrame.Begin();
            TestGame.Mod.DoSettingsWindowContents(new Rect(0f, 0f, 800f, 600f));
            Assert.Contains(UIFrame.Controls, c => c.text == "Everybody Buys Slaves already makes some traders buy slaves.");
            Assert.Contains(UIFrame.Controls, c => c.text == "Hospitality's guests never trade.");
        }
        finally
        {
            ModLister.SetActive(Compat.EverybodyBuysSlaves, false);
            ModLister.SetActive(TraderBuyers.HospitalityPackageId, false);
            DefDatabase<TraderKindDef>.AllDefsListForReading.Remove(plain);
            // Apply runs once more after the mods are turned off and the def is removed, so the
            // kinds are left as other tests expect.
            TraderBuyers.Apply();
        }
    }
}
