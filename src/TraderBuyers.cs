/*
 * Makes trader kinds buy captives and changes how slave stock reacts to colony size, following the
 * mod's settings. It does this by editing each TraderKindDef's stockGenerators list in place. A
 * static constructor applies the settings at startup and again whenever they change; each run
 * first clears the cached notes about other mods. Two Harmony patches let a non-player faction
 * whose ideo rejects slavery refuse the colony's slaves and prisoners, and show a tooltip
 * explaining the refusal.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace PrinoLor
{
    [StaticConstructorOnStartup]
    public static class TraderBuyers
    {
        public const string HospitalityGuestKind = "Guest";
        public const string HospitalityPackageId = "Orion.Hospitality";

        /// <summary>
        /// Bound once; null when the field can't be found, which turns the stock feature off
        /// (ApplyStock returns 0 and StockFeatureAvailable is false).
        /// </summary>
        private static readonly AccessTools.FieldRef<StockGenerator_Slaves, bool> respectPopulationIntent = BindRespectPopulationIntent();
        /// <summary>
        /// Holds each generator's value from before its first change, so turning the setting off
        /// restores that value instead of forcing true.
        /// </summary>
        private static readonly Dictionary<StockGenerator_Slaves, bool> originalRespect = new Dictionary<StockGenerator_Slaves, bool>();
        /// <summary>
        /// Lets a generator that throws in HandlesThingDef be warned about only once.
        /// </summary>
        private static readonly HashSet<StockGenerator> warnedGenerators = new HashSet<StockGenerator>();

        static TraderBuyers()
        {
            Apply();
            // Apply is run once, then subscribed, so every settings change re-applies over the
            // already-edited defs.
            PrinoLorMod.SettingsChanged += Apply;
        }

        public static void Apply()
        {
            // Cleared so the next read of Notes recomputes them.
            notes = null;
            var s = PrinoLorMod.Settings;
            if (s == null) return;
            int added = 0, removed = 0, stocksChanged = 0;

            // Each part has its own try, so a failure while adding buyers doesn't stop the stock
            // changes.
            try { ApplyBuyers(s, ref added, ref removed); }
            catch (Exception e) { Log.Error("[PrinoLor] Every trader buys slaves: applying failed: " + e); }

            try { stocksChanged = ApplyStock(s); }
            catch (Exception e) { Log.Error("[PrinoLor] Slave stock ignores colony size: applying failed: " + e); }

            if (added + removed + stocksChanged > 0)
                Log.Message($"[PrinoLor] Trader kinds: {added} now buy captives, {removed} stopped, {stocksChanged} slave stocks changed their colony-size rule.");
        }

        public static bool IsExcluded(TraderKindDef def) => def == null || def.defName == HospitalityGuestKind;

        /// <summary>
        /// Collects every trader kind that any faction lists as a visitor kind; a kind listed by
        /// several factions appears once.
        /// </summary>
        public static HashSet<TraderKindDef> VisitorKinds()
        {
            var set = new HashSet<TraderKindDef>();
            var defs = DefDatabase<FactionDef>.AllDefsListForReading;
            for (int i = 0; i < defs.Count; i++)
            {
                if (defs[i]?.visitorTraderKinds == null) continue;
                var list = defs[i].visitorTraderKinds;
                for (int j = 0; j < list.Count; j++) if (list[j] != null) set.Add(list[j]);
            }
            return set;
        }

        // Another generator already buys humans: ours isn't added on top of it.
        public static bool OthersBuyHumans(TraderKindDef def)
        {
            var gens = def?.stockGenerators;
            if (gens == null) return false;
            for (int i = 0; i < gens.Count; i++)
            {
                var g = gens[i];
                // Our own generator is skipped, so once added it doesn't count as another buyer
                // and remove itself on the next Apply.
                if (g == null || g is StockGenerator_SolvitroBuySlaves) continue;
                if (Handles(g, ThingDefOf.Human)) return true;
            }
            return false;
        }

        /// <summary>
        /// Visitor kinds follow visitorsBuySlaves and all other kinds follow allTradersBuySlaves;
        /// for example, a caravan kind with allTradersBuySlaves on and no other human buyer gets
        /// ours.
        /// </summary>
        public static bool WantsOurBuyer(TraderKindDef def, PrinoLorSettings s, HashSet<TraderKindDef> visitorKinds)
            => s != null && !IsExcluded(def) && def.stockGenerators != null
                && (visitorKinds != null && visitorKinds.Contains(def) ? s.visitorsBuySlaves : s.allTradersBuySlaves)
                && !OthersBuyHumans(def);

        private static void ApplyBuyers(PrinoLorSettings s, ref int added, ref int removed)
        {
            var visitorKinds = VisitorKinds();
            var all = DefDatabase<TraderKindDef>.AllDefsListForReading;
            for (int i = 0; i < all.Count; i++)
            {
                var def = all[i];
                var gens = def?.stockGenerators;
                if (gens == null) continue;
                bool wants = WantsOurBuyer(def, s, visitorKinds);
                int ours = 0;
                for (int g = 0; g < gens.Count; g++) if (gens[g] is StockGenerator_SolvitroBuySlaves) ours++;
                // Exactly one copy and still wanted: left as it is, which keeps repeated Apply
                // calls from churning the list.
                if (wants && ours == 1) continue;
                // Otherwise every copy is removed, and one fresh copy is added if wanted; two
                // copies and still wanted gives removed += 2, then added = 1.
                if (ours > 0) removed += gens.RemoveAll(g => g is StockGenerator_SolvitroBuySlaves);
                if (wants)
                {
                    var gen = new StockGenerator_SolvitroBuySlaves();
                    // Resolved against its owning def before it joins the list.
                    gen.ResolveReferences(def);
                    gens.Add(gen);
                    added++;
                }
            }
        }

        /// <summary>
        /// A generator that throws is counted as not handling the def, so one broken generator
        /// can't block the rest of the scan.
        /// </summary>
        private static bool Handles(StockGenerator g, ThingDef td)
        {
            try { return g.HandlesThingDef(td); }
            catch (Exception e)
            {
                if (warnedGenerators.Add(g))
                    Log.Warning($"[PrinoLor] {g.GetType().FullName} on {g.trader?.defName} threw in HandlesThingDef({td?.defName}): {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Computed lazily on first read and cached until the next Apply clears it.
        /// </summary>
        public static SettingNotes Notes => notes ?? (notes =
            FindNotes(Compat.IsActive(Compat.EverybodyBuysSlaves), Compat.IsActive(HospitalityPackageId))).Value;

        /// <summary>
        /// The hospitality flag is passed straight through. The two Everybody Buys Slaves flags are
        /// set only when that mod is active and a non-excluded kind carries a plain buyer; visitor
        /// kinds and other kinds set separate flags.
        /// </summary>
        public static SettingNotes FindNotes(bool everybodyBuysActive, bool hospitalityActive)
        {
            var n = new SettingNotes { hospitality = hospitalityActive };
            if (!everybodyBuysActive)
                return n;
            var visitorKinds = VisitorKinds();
            var all = DefDatabase<TraderKindDef>.AllDefsListForReading;
            for (int i = 0; i < all.Count; i++)
                if (!IsExcluded(all[i]) && HasPlainBuyer(all[i]))
                {
                    if (visitorKinds.Contains(all[i])) n.everybodyBuysVisitors = true;
                    else n.everybodyBuysTraders = true;
                }
            return n;
        }

        /// <summary>
        /// Uses an exact type comparison, so subclasses of StockGenerator_BuySlaves are not
        /// counted.
        /// </summary>
        public static bool HasPlainBuyer(TraderKindDef def)
        {
            var gens = def?.stockGenerators;
            if (gens == null) return false;
            for (int i = 0; i < gens.Count; i++)
                if (gens[i] != null && gens[i].GetType() == typeof(StockGenerator_BuySlaves)) return true;
            return false;
        }

        // A faction counts as rejecting slavery if any one of its ideos does.
        public static bool RejectsSlavery(Faction faction)
        {
            // A faction with no ideos never counts as rejecting.
            if (faction?.ideos == null) return false;
            foreach (var ideo in faction.ideos.AllIdeos)
            {
                if (ideo != null && !RimWorld.IdeoUtility.IdeoApprovesOfSlavery(ideo)) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true only when refuse mode is on and Ideology is active. The pawn must be a
        /// humanlike slave or prisoner of the colony. The trader's faction must exist, must not be
        /// the player, and must not be the pawn's home faction, since captives of that faction go
        /// back to it. Finally, the faction must reject slavery.
        /// </summary>
        public static bool TraderRefusesCaptive(Pawn pawn, ITrader trader)
        {
            var s = PrinoLorMod.Settings;
            if (s == null || s.antiSlaveryTraders != PrinoLorSettings.AntiSlaveryRefuse || !ModsConfig.IdeologyActive) return false;
            if (pawn == null || trader == null || pawn.RaceProps == null || !pawn.RaceProps.Humanlike) return false;
            if (!pawn.IsSlaveOfColony && !pawn.IsPrisonerOfColony) return false;
            var faction = trader.Faction;
            if (faction == null || faction.IsPlayer || pawn.HomeFaction == faction) return false;
            return RejectsSlavery(faction);
        }

        public static bool StockFeatureAvailable => respectPopulationIntent != null;

        private static int ApplyStock(PrinoLorSettings s)
        {
            if (respectPopulationIntent == null) return 0;
            int changed = 0;
            var all = DefDatabase<TraderKindDef>.AllDefsListForReading;
            for (int i = 0; i < all.Count; i++)
            {
                var gens = all[i]?.stockGenerators;
                if (gens == null) continue;
                for (int g = 0; g < gens.Count; g++)
                {
                    if (!(gens[g] is StockGenerator_Slaves slaves)) continue;
                    if (!originalRespect.TryGetValue(slaves, out bool original))
                    {
                        original = respectPopulationIntent(slaves);
                        originalRespect[slaves] = original;
                    }
                    // Ignoring colony size forces false; otherwise the recorded original comes
                    // back. Original true with the setting on gives false, and with it off gives
                    // true. Original false stays false either way.
                    bool want = !s.slaveStockIgnoresColonySize & original;
                    // A ref into the generator's field, so the assignment below writes into the
                    // generator itself.
                    ref bool live = ref respectPopulationIntent(slaves);
                    if (live != want) { live = want; changed++; }
                }
            }
            return changed;
        }

        private static AccessTools.FieldRef<StockGenerator_Slaves, bool> BindRespectPopulationIntent()
        {
            try { return AccessTools.FieldRefAccess<StockGenerator_Slaves, bool>("respectPopulationIntent"); }
            catch (Exception e)
            {
                Log.Warning("[PrinoLor] StockGenerator_Slaves.respectPopulationIntent not found, slave stock keeps vanilla's colony-size rule: " + e.Message);
                return null;
            }
        }

        private static SettingNotes? notes;

        public struct SettingNotes
        {
            public bool everybodyBuysTraders, everybodyBuysVisitors, hospitality;
        }
    }

    /// <summary>
    /// Can only turn true into false. Gifts are left alone, so a refusing faction can still be
    /// given captives.
    /// </summary>
    [HarmonyPatch(typeof(RimWorld.Tradeable), nameof(RimWorld.Tradeable.TraderWillTrade), MethodType.Getter)]
    public static class Patch_AntiSlaveryTradersRefuse
    {
        public static void Postfix(RimWorld.Tradeable __instance, ref bool __result)
        {
            if (!__result || PrinoLorMod.Settings == null || PrinoLorMod.Settings.antiSlaveryTraders != PrinoLorSettings.AntiSlaveryRefuse) return;
            if (RimWorld.TradeSession.giftMode) return;
            var pawn = __instance?.FirstThingColony as Pawn;
            if (pawn != null && TraderBuyers.TraderRefusesCaptive(pawn, RimWorld.TradeSession.trader))
                __result = false;
        }
    }

    [HarmonyPatch(typeof(RimWorld.TransferableUIUtility), nameof(RimWorld.TransferableUIUtility.DrawCaptiveTradeInfo))]
    public static class Patch_TraderRefusesCaptiveReason
    {
        /// <summary>
        /// Width of the trader-side columns at the row's right edge; the "will not trade" cell sits
        /// just to their left.
        /// </summary>
        public const float TraderColumnsWidth = 175f;
        public const float WillNotTradeWidth = 240f;
        public const float CaptiveIconWidth = 24f;
        public static bool Prepare(MethodBase original) => ModsConfig.IdeologyActive;

        /// <summary>
        /// Records curX before the original runs, so the Postfix can tell whether the original drew
        /// a captive icon and moved curX left.
        /// </summary>
        public static void Prefix(ref float curX, out float __state)
        {
            __state = curX;
        }

        public static void Postfix(Transferable trad, ITrader trader, Rect rect, ref float curX, float __state)
        {
            var s = PrinoLorMod.Settings;
            if (s == null || s.antiSlaveryTraders != PrinoLorSettings.AntiSlaveryRefuse) return;
            var cell = WillNotTradeRect(rect);
            // A square the size of the icon, centred vertically in the row at the new curX.
            var badge = new Rect(curX, (rect.height - CaptiveIconWidth) / 2f, CaptiveIconWidth, CaptiveIconWidth);
            // The badge counts only when curX moved left by exactly one icon width, meaning the
            // original drew the icon there.
            bool overCell = Mouse.IsOver(cell), overBadge = Mathf.Approximately(__state - curX, CaptiveIconWidth) && Mouse.IsOver(badge);
            if (!overCell && !overBadge) return;
            // The tooltip shows only when our rule is what blocks the trade.
            if (!Explains(trad, trader, out var pawn)) return;
            var reason = Reason(pawn, trader);
            if (overCell)
            {
                Widgets.DrawHighlight(cell);
                TooltipHandler.TipRegion(cell, reason);
            }
            if (overBadge) TooltipHandler.TipRegion(badge, reason);
        }

        /// <summary>
        /// For a row 1000 wide: x = 1000 − 175 − 240 = 585, and the cell is 240 wide and as tall as
        /// the row.
        /// </summary>
        public static Rect WillNotTradeRect(Rect row) => new Rect(row.width - TraderColumnsWidth - WillNotTradeWidth, 0f, WillNotTradeWidth, row.height);

        public static bool Explains(Transferable trad, ITrader trader, out Pawn pawn)
        {
            pawn = null;
            // Requires both that our rule refuses and that the trade is actually blocked, which
            // keeps gift mode and other blocks out.
            if (!TradeSession.giftMode && trad is Tradeable tradeable && tradeable.FirstThingColony is Pawn p && TraderBuyers.TraderRefusesCaptive(p, trader) && !tradeable.TraderWillTrade)
            {
                pawn = p;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The translation key receives the trader's faction as FACTION and the captive as PAWN.
        /// </summary>
        public static TaggedString Reason(Pawn pawn, ITrader trader) => "PrinoLor_TraderRefusesCaptive".Translate(trader.Faction.Named("FACTION"), pawn.Named("PAWN"));
    }

    public enum DeliveryResult { Delivered, Retry, Cancel }
}
