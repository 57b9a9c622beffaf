/*
 * Registers optional Harmony patches for other mods and lists mods whose features this one covers.
 * Apply routes each target through TryPatch, which catches a failure, logs it and returns false,
 * and counts the patches that succeed. The two slave-harm prefixes push a SlaveHarm frame into
 * Harmony's __state, and the shared finalizer pops it, so pushes and pops stay paired even when
 * the patched method throws. The Hospitality postfix keeps pawns pending in the runaway component
 * from counting as valid guests.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Verse;

namespace PrinoLor;

/// <summary>Compatibility with other mods.</summary>
public static class Compat
{
	public const string TradeAsSlaveOrColonist = "Rhajiit.tradepurchasemode";

	public const string EverybodyBuysSlaves = "bblkepling.EverybodyBuysSlaves";

	public const string SyrMoreSlaves = "Mlie.SYRMoreSlaves";

	public static bool IsActive(string packageId) => ModLister.GetActiveModWithIdentifier(packageId, true) != null;

	/// <summary>Each compat patch on its own, so one that fails is skipped
	/// without taking the rest down.</summary>
	public static int Apply(Harmony harmony)
	{
		int applied = 0;
		// The finalizer is what keeps the stack balanced if the method throws
		HarmonyMethod finalizer = new HarmonyMethod(typeof(Compat), nameof(FrameFinalizer));
		// The method is looked up by name, so the patch is only tried when that mod's type is
		// loaded; a null result skips it.
		MethodInfo victim = AccessTools.Method("WarCrimesExpanded2.WCE2_ThoughtHelper:WCE2_GiveThoughtsForPawnTortured");
		if (victim != null && TryPatch(harmony, victim, new HarmonyMethod(typeof(Compat), nameof(VictimPrefix)), null, finalizer, "War Crimes Expanded 2"))
		{
			applied++;
		}
		if (IsActive("Smuffle.HarvestOrgansPostMortem"))
		{
			// The target is a base-game method, so it is patched only while the organ mod is
			// active.
			MethodInfo makeProducts = AccessTools.Method(typeof(GenRecipe), nameof(GenRecipe.MakeRecipeProducts));
			if (makeProducts != null && TryPatch(harmony, makeProducts, new HarmonyMethod(typeof(Compat), nameof(CorpseIngredientPrefix)), null, finalizer, "Harvest Organs Post Mortem"))
			{
				applied++;
			}
		}
		if (IsActive(TraderBuyers.HospitalityPackageId))
		{
			MethodInfo valid = AccessTools.Method("Hospitality.Utilities.SpawnGroupUtility:ValidGuest");
			// This is a postfix alone, so no frame is pushed and no finalizer is needed.
			if (valid != null && TryPatch(harmony, valid, null, new HarmonyMethod(typeof(Compat), nameof(NotPendingPostfix)), null, "Hospitality"))
			{
				applied++;
			}
		}
		return applied;
	}

	private static bool TryPatch(Harmony harmony, MethodBase target, HarmonyMethod prefix, HarmonyMethod postfix, HarmonyMethod finalizer, string label)
	{
		try
		{
			harmony.Patch(target, prefix: prefix, postfix: postfix, finalizer: finalizer);
			return true;
		}
		catch (System.Exception e)
		{
			Log.Warning("[PrinoLor] " + label + " compatibility patch failed: " + e.Message);
		}
		return false;
	}

	/// <summary>
	/// The frame goes into __state so the finalizer pops that same frame.
	/// </summary>
	public static void VictimPrefix(Pawn victim, out SlaveHarm.Frame __state) => __state = SlaveHarm.Push(victim, forceProtected: false);

	/// <summary>
	/// Pushes at most one frame, for the first protected corpse among the ingredients; when there
	/// is none, __state stays null.
	/// </summary>
	public static void CorpseIngredientPrefix(List<Thing> ingredients, out SlaveHarm.Frame __state)
	{
		__state = null;
		if (ingredients == null)
		{
			return;
		}
		foreach (Thing thing in ingredients)
		{
			if (thing is Corpse corpse && SlaveHarm.IsProtected(corpse.InnerPawn))
			{
				__state = SlaveHarm.Push(corpse.InnerPawn, forceProtected: true);
				return;
			}
		}
	}

	/// <summary>Every prefix push is balanced by this finalizer, however
	/// the method ends.</summary>
	public static System.Exception FrameFinalizer(System.Exception __exception, SlaveHarm.Frame __state)
	{
		// Returning the caught exception lets Harmony rethrow it unchanged; null comes back when
		// the method ended normally.
		SlaveHarm.Pop(__state);
		return __exception;
	}

	public static void NotPendingPostfix(Pawn pawn, ref bool __result)
	{
		// This can only turn a true result false; it never makes an invalid guest valid.
		if (__result && GameComponent_SolvitroRunaways.IsPending(pawn))
		{
			__result = false;
		}
	}

	/// <summary>
	/// Each entry pairs a package ID with a display name and a note string.
	/// </summary>
	public static readonly List<ReplacedMod> Replaced = new List<ReplacedMod>
	{
		new ReplacedMod(TradeAsSlaveOrColonist, "Trade as Slave or Colonist", "PrinoLor_CompatNoteBuyMode"),
		new ReplacedMod(EverybodyBuysSlaves, "Everybody Buys Slaves", "PrinoLor_CompatNoteEverybodyBuys"),
		new ReplacedMod(SyrMoreSlaves, "[SYR] More Slaves", "PrinoLor_CompatNoteMoreSlaves"),
	};

	public struct ReplacedMod
	{
		public string packageId;
		public string name;
		public string note;

		public ReplacedMod(string packageId, string name, string note)
		{
			this.packageId = packageId;
			this.name = name;
			this.note = note;
		}
	}
}
