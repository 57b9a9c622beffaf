using System.Linq;
using HarmonyLib;
using RimWorld;
using Verse;

namespace PrinoLor;

// Slaves that come from a trader's stock can carry a faction's brand. Only
// the slave categories (the Slaves stock generator) get branded, and never
// one who would join as a colonist.  Rimdeed's Pawn Trader is exempt.
[HarmonyPatch(typeof(ThingWithComps), nameof(ThingWithComps.PostGeneratedForTrader))]
public static class Patch_TraderSlaveBrand
{
	/// <summary>
	/// The purchase mode is set before the Ideology check so it applies to every generated trader
	/// pawn, branded or not.
	/// </summary>
	public static void Postfix(ThingWithComps __instance, TraderKindDef trader, Faction forFaction)
	{
		BuyMode.ApplyDefaultPurchaseMode(__instance, trader);
		if (!ModsConfig.IdeologyActive)
		{
			return;
		}
		// Dead, non-humanlike, child or already branded pawns never get a brand.
		if (__instance is not Pawn pawn || pawn.Dead || pawn.RaceProps == null || !pawn.RaceProps.Humanlike
			|| pawn.ageTracker == null || !pawn.ageTracker.Adult || pawn.IsBranded())
		{
			return;
		}
		// A trader's slave stock is from the StockGenerator_Slaves category
		if (!IsSlaveStock(pawn, trader))
		{
			return;
		}
		if (pawn.guest != null && pawn.guest.joinStatus == JoinStatus.JoinAsColonist)
		{
			return;
		}
		// traderBrandChance is a probability in 0..1; at 0 no trader slave is ever branded.
		if (!Rand.Chance(PrinoLorMod.Settings.traderBrandChance))
		{
			return;
		}
		Faction owner = forFaction;
		// A brand for the player, or for no faction, is swapped for a random visible humanlike
		// non-temporary faction other than the pawn's own.
		if (owner == null || owner.IsPlayer)
		{
			owner = Find.FactionManager.AllFactionsVisible.Where(f => !f.IsPlayer && !f.temporary && f.def.humanlikeFaction && f != pawn.Faction).RandomElementWithFallback();
		}
		// With no such faction the pawn stays unbranded.
		if (owner != null)
		{
			BrandUtility.Brand(pawn, owner);
		}
	}

	/// <summary>
	/// A pawn counts as slave stock if it is of the Slave kind or matches the slave kind of one of
	/// the trader's slave stock generators.
	/// </summary>
	private static bool IsSlaveStock(Pawn pawn, TraderKindDef trader)
	{
		if (BuyMode.TraderExcluded(trader))
		{
			return false;
		}
		if (pawn.kindDef == PawnKindDefOf.Slave)
		{
			return true;
		}
		return trader?.stockGenerators != null
			&& trader.stockGenerators.Any(g => g is StockGenerator_Slaves s && s.slaveKindDef != null && s.slaveKindDef == pawn.kindDef);
	}
}
