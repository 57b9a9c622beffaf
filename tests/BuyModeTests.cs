/*
 * These tests check the buy-mode button on a slaver's trade row, which shows and toggles whether a
 * bought captive joins as slave or colonist, and the price difference between the two. Trade
 * builds a settlement whose stock is one generated slave, Ann, and opens a TradeSession with a
 * colonist. Draw renders her row through TradeUI with the mouse placed inside it, optionally
 * clicking. Another test checks that the button gives way to a captive icon when the Trade as
 * Slave or Colonist mod is active.
 */
using System.Linq;
using HarmonyLib;
using PrinoLor;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Verse.Sound;
using Xunit;

namespace PrinoLor.Tests;

public class BuyModeTests
{
    /// <summary>
    /// The row spans y 100 to 130, and Draw puts the mouse at (500, 110), inside the row, so a
    /// click lands on the row's controls.
    /// </summary>
    private static readonly Rect Row = new Rect(0f, 100f, 900f, 30f);

    /// <summary>A trade with a slaver whose stock holds Ann, who would join as a slave.</summary>
    public static Tradeable Trade(Map map, string traderKind = "Slaver")
    {
        Faction slavers = TestGame.AddFaction("Slavers");
        // The trader kind name is a parameter because the RD_PawnTrader kind gets a captive icon
        // instead of the button.
        Settlement settlement = new Settlement { faction = slavers, traderKind = new TraderKindDef { defName = traderKind, stockGenerators = { new StockGenerator_BuySlaves() } } };
        Pawn ann = PawnGenerator.GeneratePawn(PawnKindDefOf.Slave, TestGame.AddFaction("Outlanders"));
        ann.name = "Ann";
        settlement.stock.Add(ann);
        TradeSession.SetupWith(settlement, TestGame.Colonist(map));
        return TradeSession.deal.tradeables.Single(t => t.AnyThing == ann);
    }

    private static void Draw(Tradeable trad, bool click = false)
    {
        UIFrame.Begin(500f, 110f, click);
        TradeUI.DrawTradeableRow(Row, trad);
    }

    [Fact]
    public void ButtonShowsAndTogglesWhatACaptiveJoinsAs()
    {
        Map map = TestGame.Start();
        Tradeable trad = Trade(map);
        Pawn ann = (Pawn)trad.AnyThing;
        trad.CountToTransfer = 1;
        TradeSession.deal.UpdateCurrencyCount();
        Draw(trad);
        Assert.Contains(UIFrame.Controls, c => c.kind == "Button" && c.text == "Joins as slave" && !c.greyed);
        Assert.DoesNotContain(UIFrame.Controls, c => c.kind == "CaptiveIcon");
        // The slave price here, $1470, is 0.6 of the colonist price, $2450.
        Assert.Equal("Bought, this person joins the colony as a slave.\n\nPrice as colonist: $2450\nPrice as slave: $1470\n\nClick to buy Ann as a colonist instead.", UIFrame.Tooltips.Single());

        Draw(trad, click: true);
        Assert.Equal(JoinStatus.JoinAsColonist, ann.guest.joinStatus);
        // After the toggle the deal costs the full colonist price, so the currency count is −2450.
        Assert.Equal(-2450f, TradeSession.deal.CurrencyCount, 1);
        Assert.Same(SoundDefOf.Tick_High, SoundStarter.Played.Last());

        // Once Ann is not recruitable, a click neither changes her join status nor passes
        // silently: the button greys out and a message explains why.
        ann.guest.recruitable = false;
        Draw(trad, click: true);
        Assert.Contains(UIFrame.Controls, c => c.kind == "Button" && c.text == "Joins as colonist" && c.greyed);
        Assert.Equal(JoinStatus.JoinAsColonist, ann.guest.joinStatus);
        Assert.Equal("Ann's terms cannot be changed.", Messages.Shown.Last().text);
    }

    [Fact]
    public void BoughtCaptiveJoinsAsTheButtonSaid()
    {
        Map map = TestGame.Start();
        Tradeable trad = Trade(map);
        Pawn ann = (Pawn)trad.AnyThing;
        trad.CountToTransfer = 1;
        TradeSession.deal.TryExecute();
        Assert.True(ann.IsSlaveOfColony && ann.Spawned);

        // Bob is generated while Ideology is still active, so he would join as a slave. With
        // Ideology off when the deal runs, he still joins as a colonist.
        trad = Trade(map);
        Pawn bob = (Pawn)trad.AnyThing;
        ModsConfig.IdeologyActive = false;
        trad.CountToTransfer = 1;
        TradeSession.deal.TryExecute();
        Assert.True(bob.IsColonist);

        ModsConfig.IdeologyActive = true;
        Draw(Trade(map, "RD_PawnTrader"));
        Assert.Contains(UIFrame.Controls, c => c.kind == "CaptiveIcon");
        Assert.DoesNotContain(UIFrame.Controls, c => c.kind == "Button");
    }

    [Fact]
    public void ButtonStandsDownForTradeAsSlaveOrColonist()
    {
        Map map = TestGame.Start();
        ModLister.SetActive(Compat.TradeAsSlaveOrColonist, true);
        // The cached decision is reset to null so that patching decides again, and it is reset
        // again afterwards so later tests are not affected.
        AccessTools.StaticFieldRefAccess<bool?>(typeof(BuyMode), "standsDown") = null;
        try
        {
            PrinoLorStartup.Harmony.CreateClassProcessor(typeof(Patch_BuyModeButton)).Patch();
            Assert.Contains(Log.Lines, l => l.text.Contains("Trade as Slave or Colonist is active"));
            Draw(Trade(map));
            Assert.Contains(UIFrame.Controls, c => c.kind == "CaptiveIcon");
            Assert.DoesNotContain(UIFrame.Controls, c => c.kind == "Button");
        }
        finally
        {
            ModLister.SetActive(Compat.TradeAsSlaveOrColonist, false);
            AccessTools.StaticFieldRefAccess<bool?>(typeof(BuyMode), "standsDown") = null;
        }
    }
}
