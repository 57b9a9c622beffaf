// A stand-in of the game's trading, trader stock and trade lords for this mod. Not the game: plain
// formulas and rules of its own.
using System.Collections.Generic;
using System.Linq;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Verse.AI.Group;

namespace RimWorld
{
    public enum TradeAction { None, PlayerBuys, PlayerSells }

    public enum TradeCurrency { Silver, Favor }

    public enum PriceType { VeryCheap, Cheap, Normal, Expensive, Exorbitant }

    public static class PriceTypeUtlity
    {
        public static float PriceMultiplier(this PriceType pType) => pType switch
        {
            PriceType.VeryCheap => 0.4f,
            PriceType.Cheap => 0.7f,
            PriceType.Expensive => 2f,
            PriceType.Exorbitant => 5f,
            _ => 1f,
        };
    }

    public interface ITrader
    {
        TraderKindDef TraderKind { get; }
        Faction Faction { get; }
        TradeCurrency TradeCurrency { get; }
        IEnumerable<Thing> Goods { get; }
    }

    public class TraderKindDef : Def
    {
        public List<StockGenerator> stockGenerators = new List<StockGenerator>();

        /// <summary>The trader takes what one of his stock generators handles.</summary>
        public bool WillTrade(ThingDef td) => stockGenerators.Any(g => g.HandlesThingDef(td));

        /// <summary>The price of the stock generator that handles the thing, Normal when none does.</summary>
        public PriceType PriceTypeFor(ThingDef thingDef, TradeAction action) => stockGenerators.FirstOrDefault(g => g.HandlesThingDef(thingDef))?.price ?? PriceType.Normal;

        public override void ResolveReferences()
        {
            foreach (StockGenerator g in stockGenerators) g.ResolveReferences(this);
        }
    }

    public abstract class StockGenerator
    {
        public TraderKindDef trader;
        public PriceType price = PriceType.Normal;

        public virtual void ResolveReferences(TraderKindDef trader) => this.trader = trader;

        public abstract IEnumerable<Thing> GenerateThings(int forTile, Faction faction = null);

        public abstract bool HandlesThingDef(ThingDef thingDef);
    }

    public static class StorytellerUtilityPopulation
    {
        /// <summary>How much the storyteller wants the colony to grow; at or below 0 it wants no more people. A run can set it.</summary>
        public static float PopulationIntent = 1f;
    }

    public class StockGenerator_Slaves : StockGenerator
    {
        public PawnKindDef slaveKindDef;
        public int count = 2;
        private bool respectPopulationIntent;

        /// <summary>Slaves of the kind, each from a faction of the world; none while the colony wants no more people, if it listens to that.</summary>
        public override IEnumerable<Thing> GenerateThings(int forTile, Faction faction = null)
        {
            // This stub skips the slaves only while the intent is at or below zero. The game
            // instead skips them whenever Rand.Value exceeds the intent, so an intent between 0
            // and 1 sometimes yields no slaves there.
            if (respectPopulationIntent && StorytellerUtilityPopulation.PopulationIntent <= 0f) yield break;
            for (int i = 0; i < count; i++)
            {
                Find.FactionManager.TryGetRandomNonColonyHumanlikeFaction(out Faction from, false, true);
                yield return PawnGenerator.GeneratePawn(slaveKindDef ?? PawnKindDefOf.Slave, from);
            }
        }

        public override bool HandlesThingDef(ThingDef thingDef) => thingDef.category == ThingCategory.Pawn && thingDef.race.Humanlike;
    }

    public class StockGenerator_BuySlaves : StockGenerator
    {
        public override IEnumerable<Thing> GenerateThings(int forTile, Faction faction = null) => Enumerable.Empty<Thing>();

        public override bool HandlesThingDef(ThingDef thingDef) => thingDef.category == ThingCategory.Pawn && thingDef.race.Humanlike;
    }

    public static class ThingSetMaker_TraderStock
    {
        /// <summary>The trader's stock: what each generator makes, each thing then told it was made for this trader.</summary>
        public static List<Thing> Generate(TraderKindDef trader, int forTile, Faction forFaction)
        {
            List<Thing> things = trader.stockGenerators.SelectMany(g => g.GenerateThings(forTile, forFaction)).ToList();
            foreach (ThingWithComps thing in things.OfType<ThingWithComps>()) thing.PostGeneratedForTrader(trader, forTile, forFaction);
            return things;
        }
    }

    public class LordJob_TradeWithColony : LordJob { }

    public static class IncidentWorker_TraderCaravanArrival
    {
        /// <summary>A trader caravan's people walk in from the map's edge, under a lord that trades with the colony.</summary>
        public static Lord TryExecute(Map map, Faction faction, List<Pawn> pawns)
        {
            CellFinder.TryFindRandomEdgeCellWith(c => c.Standable(map), map, CellFinder.EdgeRoadChance_Friendly, out IntVec3 cell);
            foreach (Pawn pawn in pawns) GenPlace.TryPlaceThing(pawn, cell, map, ThingPlaceMode.Near);
            return LordMaker.MakeNewLord(faction, new LordJob_TradeWithColony(), map, pawns);
        }
    }

    public static class TradeUtility
    {
        /// <summary>What the player pays: the market value by the price factors, less what the negotiator and settlement win.</summary>
        public static float GetPricePlayerBuy(Thing thing, float priceFactorBuy_TraderPriceType, float priceFactorBuy_JoinAs, float priceGain_PlayerNegotiator, float priceGain_FactionBase) =>
            thing.MarketValue * priceFactorBuy_TraderPriceType * priceFactorBuy_JoinAs * (1.4f - priceGain_PlayerNegotiator - priceGain_FactionBase);

        /// <summary>What the player is paid: the market value by the price factors, plus the gains.</summary>
        public static float GetPricePlayerSell(Thing thing, float priceFactorSell_TraderPriceType, float priceFactorSell_HumanPawn, float priceGain_PlayerNegotiator, float priceGain_FactionBase,
            float priceGain_DrugBonus, float priceGain_AnimalProduceBonus, TradeCurrency currency) =>
            thing.MarketValue * priceFactorSell_TraderPriceType * priceFactorSell_HumanPawn
            * (0.6f + priceGain_PlayerNegotiator + priceGain_FactionBase + priceGain_DrugBonus + priceGain_AnimalProduceBonus);
    }

    public abstract class Transferable
    {
        public int CountToTransfer;

        public abstract Thing AnyThing { get; }
    }

    public class Tradeable : Transferable
    {
        public List<Thing> thingsColony = new List<Thing>();
        public List<Thing> thingsTrader = new List<Thing>();
        private float pricePlayerBuy = -1f;
        private float pricePlayerSell = -1f;
        private float priceFactorBuy_TraderPriceType;
        private float priceFactorSell_TraderPriceType;
        private float priceFactorBuy_JoinAs;
        private float priceFactorSell_HumanPawn;
        private float priceGain_PlayerNegotiator;
        private float priceGain_Settlement;
        private float priceGain_DrugBonus;
        private float priceGain_AnimalProduceBonus;

        public Thing FirstThingColony => thingsColony.FirstOrDefault();
        public Thing FirstThingTrader => thingsTrader.FirstOrDefault();
        public override Thing AnyThing => FirstThingColony ?? FirstThingTrader;
        public TradeAction ActionToDo => CountToTransfer > 0 ? TradeAction.PlayerBuys : CountToTransfer < 0 ? TradeAction.PlayerSells : TradeAction.None;

        /// <summary>The trader takes a colony thing only if his kind trades in it.</summary>
        public bool TraderWillTrade => FirstThingColony == null || TradeSession.trader.TraderKind.WillTrade(FirstThingColony.def);

        public float GetPriceFor(TradeAction action)
        {
            InitPriceDataIfNeeded();
            return action == TradeAction.PlayerBuys ? pricePlayerBuy : pricePlayerSell;
        }

        private void InitPriceDataIfNeeded()
        {
            if (pricePlayerBuy > 0f) return;
            Pawn pawn = AnyThing as Pawn;
            priceFactorBuy_TraderPriceType = TradeSession.trader.TraderKind.PriceTypeFor(AnyThing.def, TradeAction.PlayerBuys).PriceMultiplier();
            priceFactorSell_TraderPriceType = TradeSession.trader.TraderKind.PriceTypeFor(AnyThing.def, TradeAction.PlayerSells).PriceMultiplier();
            priceFactorBuy_JoinAs = pawn?.guest?.joinStatus == JoinStatus.JoinAsSlave ? 0.6f : 1f;
            priceFactorSell_HumanPawn = pawn != null && pawn.RaceProps.Humanlike ? 0.6f : 1f;
            priceGain_PlayerNegotiator = TradeSession.playerNegotiator.GetStatValue(StatDefOf.TradePriceImprovement);
            // These three gains are always zero in this stub, while the game works them out for
            // each trade, so prices here differ from the game's.
            priceGain_Settlement = priceGain_DrugBonus = priceGain_AnimalProduceBonus = 0f;
            pricePlayerBuy = TradeUtility.GetPricePlayerBuy(AnyThing, priceFactorBuy_TraderPriceType, priceFactorBuy_JoinAs, priceGain_PlayerNegotiator, priceGain_Settlement);
            pricePlayerSell = Mathf.Min(pricePlayerBuy, TradeUtility.GetPricePlayerSell(AnyThing, priceFactorSell_TraderPriceType, priceFactorSell_HumanPawn, priceGain_PlayerNegotiator,
                priceGain_Settlement, priceGain_DrugBonus, priceGain_AnimalProduceBonus, TradeSession.TradeCurrency));
        }

        public virtual void ResolveTrade() { }
    }

    public class Tradeable_Pawn : Tradeable
    {
        /// <summary>Sold pawns go to the trader's faction; bought ones join the colony as their join status says.</summary>
        public override void ResolveTrade()
        {
            // This stub takes only a Settlement as trader, and the cast throws for any other. The
            // game hands sold pawns to whichever ITrader is open, such as a caravan.
            Settlement trader = (Settlement)TradeSession.trader;
            if (ActionToDo == TradeAction.PlayerSells)
            {
                foreach (Pawn pawn in thingsColony.OfType<Pawn>().Take(-CountToTransfer).ToList())
                {
                    bool slave = pawn.IsSlaveOfColony;
                    pawn.PreTraded(TradeAction.PlayerSells, TradeSession.playerNegotiator, trader);
                    if (slave) Find.HistoryEventsManager.RecordEvent(new HistoryEvent(HistoryEventDefOf.SoldSlave, TradeSession.playerNegotiator.Named(HistoryEventArgsNames.Doer)));
                    pawn.guest.SetNoGuestStatus();
                    pawn.SetFaction(trader.Faction);
                    thingsColony.Remove(pawn);
                    trader.stock.Add(pawn);
                }
            }
            else if (ActionToDo == TradeAction.PlayerBuys)
            {
                foreach (Pawn pawn in thingsTrader.OfType<Pawn>().Take(CountToTransfer).ToList())
                {
                    pawn.PreTraded(TradeAction.PlayerBuys, TradeSession.playerNegotiator, trader);
                    trader.stock.Remove(pawn);
                    thingsTrader.Remove(pawn);
                    if (pawn.guest.joinStatus == JoinStatus.JoinAsSlave) pawn.guest.SetGuestStatus(Faction.OfPlayer, GuestStatus.Slave);
                    else
                    {
                        pawn.guest.SetNoGuestStatus();
                        pawn.SetFaction(Faction.OfPlayer);
                    }
                    Map map = TradeSession.playerNegotiator.Map;
                    GenPlace.TryPlaceThing(pawn, DropCellFinder.TradeDropSpot(map), map, ThingPlaceMode.Near);
                }
            }
        }
    }

    public class TradeDeal
    {
        public readonly List<Tradeable> tradeables = new List<Tradeable>();

        /// <summary>The silver the deal moves to the colony: what it sells less what it buys.</summary>
        public float CurrencyCount { get; private set; }

        public void UpdateCurrencyCount() =>
            CurrencyCount = tradeables.Sum(t => t.ActionToDo == TradeAction.PlayerBuys ? -t.GetPriceFor(TradeAction.PlayerBuys) * t.CountToTransfer
                : t.ActionToDo == TradeAction.PlayerSells ? t.GetPriceFor(TradeAction.PlayerSells) * -t.CountToTransfer : 0f);

        public void TryExecute()
        {
            UpdateCurrencyCount();
            // This stub moves no silver and checks neither side's funds before resolving the rows.
            // The game refuses a deal that the colony or the trader cannot pay for, and it
            // transfers the silver.
            foreach (Tradeable t in tradeables.Where(t => t.CountToTransfer != 0).ToList()) t.ResolveTrade();
            TradeSession.Close();
        }
    }

    public static class TradeSession
    {
        public static ITrader trader;
        public static Pawn playerNegotiator;
        public static TradeDeal deal;
        public static bool giftMode;

        public static bool Active => trader != null;
        public static TradeCurrency TradeCurrency => trader.TradeCurrency;

        /// <summary>Opens a trade: a row for each of the colony's captives on the negotiator's map and each of the trader's goods.</summary>
        public static void SetupWith(ITrader newTrader, Pawn newPlayerNegotiator, bool giftMode = false)
        {
            trader = newTrader;
            playerNegotiator = newPlayerNegotiator;
            TradeSession.giftMode = giftMode;
            deal = new TradeDeal();
            // Only captives on the negotiator's map become colony rows here. The game also offers
            // the colony's other goods that the trader will buy.
            foreach (Pawn captive in newPlayerNegotiator.Map.mapPawns.AllPawns.Where(p => p.IsPrisonerOfColony || p.IsSlaveOfColony).ToList())
                deal.tradeables.Add(new Tradeable_Pawn { thingsColony = { captive } });
            foreach (Thing good in newTrader.Goods)
                deal.tradeables.Add(good is Pawn ? new Tradeable_Pawn { thingsTrader = { good } } : new Tradeable { thingsTrader = { good } });
        }

        public static void Close()
        {
            trader = null;
            playerNegotiator = null;
            deal = null;
            giftMode = false;
        }
    }

    public static class TransferableUIUtility
    {
        public const float CaptiveIconWidth = 24f;

        /// <summary>A captive's row shows the captive icon left of curX, with what he is or would join as.</summary>
        public static void DrawCaptiveTradeInfo(Transferable trad, ITrader trader, Rect rect, ref float curX)
        {
            if (!(trad.AnyThing is Pawn pawn) || !pawn.RaceProps.Humanlike || pawn.guest == null) return;
            bool colonyCaptive = pawn.IsPrisonerOfColony || pawn.IsSlaveOfColony;
            if (!colonyCaptive && !(trad is Tradeable t && t.thingsColony.Count == 0)) return;
            curX -= CaptiveIconWidth;
            Rect icon = new Rect(curX, (rect.height - CaptiveIconWidth) / 2f, CaptiveIconWidth, CaptiveIconWidth);
            UIFrame.Record("CaptiveIcon", icon, colonyCaptive ? (pawn.IsSlave ? "Slave" : "Prisoner") : pawn.guest.joinStatus.ToString());
            TooltipHandler.TipRegion(icon, (colonyCaptive ? "CaptiveDesc" : pawn.guest.joinStatus == JoinStatus.JoinAsSlave ? "JoinsAsSlaveDesc" : "JoinsAsColonistDesc").Translate());
        }
    }

    public static class TradeUI
    {
        public const float TraderColumnsWidth = 175f, AdjustWidth = 240f;

        /// <summary>One row of the trade window: the thing's label, the captive info left of the adjust column, and "will not trade" in that column.</summary>
        public static void DrawTradeableRow(Rect rect, Tradeable trad)
        {
            UIFrame.BeginGroup(rect);
            Rect row = new Rect(0f, 0f, rect.width, rect.height);
            float curX = rect.width - TraderColumnsWidth - AdjustWidth;
            if (!trad.TraderWillTrade) Widgets.Label(new Rect(curX, 0f, AdjustWidth, rect.height), "TraderWillNotTrade".Translate());
            TransferableUIUtility.DrawCaptiveTradeInfo(trad, TradeSession.trader, row, ref curX);
            Widgets.Label(new Rect(0f, 0f, curX, rect.height), trad.AnyThing.LabelShort);
            UIFrame.EndGroup();
        }
    }
}

namespace RimWorld.Planet
{
    public class TransportersArrivalAction_GiveGift
    {
        private Settlement settlement;

        public TransportersArrivalAction_GiveGift(Settlement settlement) { this.settlement = settlement; }

        /// <summary>The gift is the settlement's: each pawn joins its faction, and one not of that faction counts as a slave sold.</summary>
        public void Arrived(List<ActiveTransporterInfo> transporters, int tile)
        {
            foreach (Pawn pawn in transporters.SelectMany(t => t.innerContainer).OfType<Pawn>().ToList())
            {
                if (pawn.RaceProps.Humanlike && pawn.HomeFaction != settlement.Faction) Find.HistoryEventsManager.RecordEvent(new HistoryEvent(HistoryEventDefOf.SoldSlave));
                pawn.holdingOwner = null;
                pawn.guest.SetNoGuestStatus();
                pawn.SetFaction(settlement.Faction);
                settlement.stock.Add(pawn);
            }
        }
    }
}

namespace Verse.AI.Group
{
    using RimWorld;

    public abstract class LordJob { }

    public class Lord
    {
        public LordJob LordJob;
        public List<Pawn> ownedPawns = new List<Pawn>();
    }

    public static class LordMaker
    {
        /// <summary>
        /// Unlike the game, this stub neither registers the lord with the map nor gives the pawns
        /// duties, so the lord only records its job and its pawns.
        /// </summary>
        public static Lord MakeNewLord(Faction faction, LordJob lordJob, Map map, IEnumerable<Pawn> startingPawns = null) =>
            new Lord { LordJob = lordJob, ownedPawns = startingPawns?.ToList() ?? new List<Pawn>() };
    }
}
