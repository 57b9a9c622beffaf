/*
 * Replaces the vanilla human pawn trade factors with the buy and sell factors from the settings,
 * at the point when a tradeable first computes its prices. SlavePrices holds the factor checks and
 * the sell cap. Patch_SlavePrices records in its Prefix whether prices are still uncomputed. In
 * its Postfix, after vanilla has filled them, it recomputes both prices and writes them, with the
 * factors, into the tradeable's private fields.
 */
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace PrinoLor;

/// slave trade pricing. The buy and sell factors from the settings replace the vanilla human pawn
/// factors, and a player's sale of a slave for silver is capped below what buying it back would cost.
public static class SlavePrices
{
    /// the vanilla factor
    public const float VanillaFactor = 0.6f;

    /// the cap's share of the buying player's price
    public const float CapShareOfSlaveBuyPrice = 0.9f;

    /// above this the cap is rounded down to whole silver
    private const float RoundAbove = 99.5f;

    /// <summary>
    /// Uses a tolerance of 0.001: 0.6005 counts as vanilla, while 0.602 does not.
    /// </summary>
    public static bool IsVanilla(float factor) => Mathf.Abs(factor - VanillaFactor) < 0.001f;

    public static bool AnyFactorChanged(PrinoLorSettings s) => s != null && (!IsVanilla(s.slaveSellFactor) || !IsVanilla(s.slaveBuyFactor));

    /// <summary>
    /// A value equal to vanilla within the tolerance counts as at or above it, even if it is
    /// slightly below 0.6.
    /// </summary>
    public static bool BuyAtOrAboveVanilla(float slaveBuyFactor) => IsVanilla(slaveBuyFactor) || slaveBuyFactor > VanillaFactor;

    /// the cap assumes at least the best possible negotiator
    public static float BestNegotiatorGain(float priceGain_PlayerNegotiator) =>
        Mathf.Max(StatDefOf.TradePriceImprovement.maxValue, priceGain_PlayerNegotiator);

    public static float SellCap(
        Thing pawn,
        float priceFactorBuy_TraderPriceType,
        float priceGain_PlayerNegotiator,
        float priceGain_Settlement,
        float slaveBuyFactor
    )
    {
        // The trader's price type can lower this factor but never raise it above Normal, so a
        // trader who sells dear does not raise the cap.
        float priceFactorBuy = Mathf.Min(priceFactorBuy_TraderPriceType, PriceType.Normal.PriceMultiplier());
        float cap = TradeUtility.GetPricePlayerBuy(pawn, priceFactorBuy, slaveBuyFactor, BestNegotiatorGain(priceGain_PlayerNegotiator), priceGain_Settlement) * CapShareOfSlaveBuyPrice;
        // Above 99.5 the cap is floored to whole silver, so 150.7 becomes 150, while 80.4 stays
        // 80.4.
        if (cap > RoundAbove)
        {
            cap = Mathf.Floor(cap);
        }
        // The cap never falls below 0.01.
        return Mathf.Max(cap, 0.01f);
    }
}

[HarmonyPatch(typeof(Tradeable), "InitPriceDataIfNeeded")]
public static class Patch_SlavePrices
{
    public static void Prefix(float ___pricePlayerBuy, out bool __state)
    {
        // Prices count as uncomputed while pricePlayerBuy is zero or less. This flag lets the
        // Postfix act only on the call that actually filled them.
        __state = ___pricePlayerBuy <= 0f;
    }

    public static void Postfix(
        Tradeable __instance,
        bool __state,
        ref float ___pricePlayerBuy,
        ref float ___pricePlayerSell,
        ref float ___priceFactorBuy_JoinAs,
        ref float ___priceFactorSell_HumanPawn,
        float ___priceFactorBuy_TraderPriceType,
        float ___priceFactorSell_TraderPriceType,
        float ___priceGain_PlayerNegotiator,
        float ___priceGain_Settlement,
        float ___priceGain_DrugBonus,
        float ___priceGain_AnimalProduceBonus
    )
    {
        // Requires Ideology and an open trade session, whose currency is read below.
        if (!__state || !ModsConfig.IdeologyActive || !TradeSession.Active)
        {
            return;
        }
        PrinoLorSettings settings = PrinoLorMod.Settings;
        if (!SlavePrices.AnyFactorChanged(settings))
        {
            return;
        }
        try
        {
            // Uses the colony's first thing, else the trader's; things that are not humanlike
            // pawns keep vanilla prices.
            if ((__instance.FirstThingColony ?? __instance.FirstThingTrader) is not Pawn { RaceProps.Humanlike: true } pawn)
            {
                return;
            }
            bool buyIsVanilla = SlavePrices.IsVanilla(___priceFactorBuy_JoinAs);
            bool sellIsVanilla = SlavePrices.IsVanilla(___priceFactorSell_HumanPawn);
            // When both factors already differ from vanilla, the prices are left unchanged.
            // Otherwise only the factor still at vanilla is replaced by its setting.
            if (!buyIsVanilla && !sellIsVanilla)
            {
                return;
            }
            float buyFactor = buyIsVanilla ? settings.slaveBuyFactor : ___priceFactorBuy_JoinAs;
            float sellFactor = sellIsVanilla ? settings.slaveSellFactor : ___priceFactorSell_HumanPawn;
            TradeCurrency tradeCurrency = TradeSession.TradeCurrency;
            float pricePlayerBuy = TradeUtility.GetPricePlayerBuy(pawn, ___priceFactorBuy_TraderPriceType, buyFactor, ___priceGain_PlayerNegotiator, ___priceGain_Settlement);
            float pricePlayerSell = TradeUtility.GetPricePlayerSell(pawn, ___priceFactorSell_TraderPriceType, sellFactor, ___priceGain_PlayerNegotiator, ___priceGain_Settlement, ___priceGain_DrugBonus, ___priceGain_AnimalProduceBonus, tradeCurrency);
            // The sell price is clamped so it never exceeds the buy price.
            if (pricePlayerSell >= pricePlayerBuy)
            {
                pricePlayerSell = pricePlayerBuy;
            }
            // The cap applies only when the sell factor was replaced and the trade is in silver.
            // For example, a cap buy price of 500 limits the sale to 450.
            if (sellIsVanilla && tradeCurrency == TradeCurrency.Silver)
            {
                float cap = SlavePrices.SellCap(pawn, ___priceFactorBuy_TraderPriceType, ___priceGain_PlayerNegotiator, ___priceGain_Settlement, settings.slaveBuyFactor);
                // With a buy factor at or above vanilla, the cap is raised to at least the vanilla
                // sell price.
                if (SlavePrices.BuyAtOrAboveVanilla(settings.slaveBuyFactor))
                {
                    // never cap below the vanilla sell price
                    cap = Mathf.Max(cap, TradeUtility.GetPricePlayerSell(pawn, ___priceFactorSell_TraderPriceType, SlavePrices.VanillaFactor, ___priceGain_PlayerNegotiator, ___priceGain_Settlement, ___priceGain_DrugBonus, ___priceGain_AnimalProduceBonus, tradeCurrency));
                }
                pricePlayerSell = Mathf.Min(pricePlayerSell, cap);
            }
            // The fields are written only after every price is computed, so an exception above
            // leaves the vanilla values in place.
            ___priceFactorBuy_JoinAs = buyFactor;
            ___priceFactorSell_HumanPawn = sellFactor;
            ___pricePlayerBuy = pricePlayerBuy;
            ___pricePlayerSell = pricePlayerSell;
        }
        catch (System.Exception e)
        {
            Log.ErrorOnce("[PrinoLor] Slave price sliders failed, vanilla prices kept: " + e, 5351392);
        }
    }
}
