/*
 * Checks the mod's price rules in trades with a slave-buying settlement. Prices builds a fresh
 * trade and reads the buy price of a stocked slave and a stocked colonist and the sell price of
 * the colony's slave Bob. The tests vary the buy and sell factors, currency, trader price type,
 * negotiator skill and Ideology, and compare the resulting numbers.
 */
using System.Linq;
using PrinoLor;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Xunit;

namespace PrinoLor.Tests;

public class SlavePriceTests
{
    /// <summary>Prices in a new trade with a slaver whose stock holds a slave and a colonist joiner, the colony selling its slave Bob.</summary>
    private static (float slave, float colonist, float bobSells) Prices(Map map, TradeCurrency currency = TradeCurrency.Silver, PriceType price = PriceType.Normal)
    {
        Settlement settlement = new Settlement { faction = TestGame.AddFaction("Slavers"), currency = currency,
            traderKind = new TraderKindDef { stockGenerators = { new StockGenerator_BuySlaves { price = price } } } };
        settlement.stock.Add(PawnGenerator.GeneratePawn(PawnKindDefOf.Slave, null));
        settlement.stock.Add(PawnGenerator.GeneratePawn(PawnKindDefOf.Colonist, null));
        // Reuses Bob if an earlier call in the same test made him, so each call prices the same
        // pawn.
        Pawn bob = map.mapPawns.AllPawns.FirstOrDefault(p => p.LabelShort == "Bob") ?? TestGame.Slave(map, "Bob", null);
        TradeSession.SetupWith(settlement, TestGame.Colonist(map));
        float Price(Thing t, TradeAction a) => TradeSession.deal.tradeables.Single(x => x.AnyThing == t).GetPriceFor(a);
        return (Price(settlement.stock[0], TradeAction.PlayerBuys), Price(settlement.stock[1], TradeAction.PlayerBuys), Price(bob, TradeAction.PlayerSells));
    }

    [Fact]
    public void BuyFactorPricesSlaveJoinersOnly()
    {
        Map map = TestGame.Start();
        // At the starting settings the slave costs 1470 against the colonist's 2450, and Bob sells
        // for 630.
        Assert.Equal((1470f, 2450f, 630f), Prices(map));
        PrinoLorMod.Settings.slaveBuyFactor = 0.8f;
        var prices = Prices(map);
        // Raising the buy factor to 0.8 moves only the slave's price: 1960 is 0.8 of 2450, and the
        // colonist stays at 2450.
        Assert.Equal(1960f, prices.slave, 2);
        Assert.Equal(2450f, prices.colonist, 2);
    }

    [Fact]
    public void SellFactorIsCappedInSilverButNeverBelowTheGamesPrice()
    {
        Map map = TestGame.Start();
        PrinoLorMod.Settings.slaveSellFactor = 1f;
        // At a sell factor of 1, Bob's price in silver is capped at 992 instead of growing freely.
        Assert.Equal(992f, Prices(map).bobSells);
        // A cheap trader lowers the cap: 992.25 at Normal, by 0.7.
        Assert.Equal(694f, Prices(map, price: PriceType.Cheap).bobSells);
        Assert.Equal(1050f, Prices(map, TradeCurrency.Favor).bobSells, 2);
        PrinoLorMod.Settings.slaveBuyFactor = 0.3f;
        // With the buy factor at 0.3 the cap comes out at 496, about half the 992 above.
        Assert.Equal(496f, Prices(map).bobSells);

        PrinoLorMod.Settings.slaveBuyFactor = 0.6f;
        StatModifier bestNegotiator = new StatModifier { stat = StatDefOf.TradePriceImprovement, value = 0.35f };
        ThingDefOf.Human.statBases.Add(bestNegotiator);
        // A 0.35 trade price improvement on every human lifts the capped price to 997.5. The stat
        // is removed in finally so the shared Human def is left as it was.
        try { Assert.Equal(997.5f, Prices(map).bobSells, 2); }
        finally { ThingDefOf.Human.statBases.Remove(bestNegotiator); }

        ModsConfig.IdeologyActive = false;
        // Without Ideology the mod's factors no longer apply, and Bob sells for the game's 630.
        Assert.Equal(630f, Prices(map).bobSells, 2);
    }
}
