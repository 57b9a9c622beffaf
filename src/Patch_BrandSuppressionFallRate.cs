/*
 * Scales a pawn's suppression fall rate by the factor BrandUtility reports for its brand, and adds
 * a matching line to both stat explanations. A factor of exactly 1 leaves both the value and the
 * text as they are.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using Verse;

namespace PrinoLor;

[HarmonyPatch(typeof(StatWorker_SuppressionFallRate), "GetValueUnfinalized")]
public static class Patch_BrandSuppressionFallRate
{
	public static void Postfix(StatRequest req, ref float __result)
	{
		float factor = BrandUtility.SuppressionFallFactor(req.Thing as Pawn, out _);
		if (factor != 1f)
		{
			__result *= factor;
		}
	}
}

[HarmonyPatch]
public static class Patch_BrandSuppressionFallRateExplanation
{
	public static IEnumerable<MethodBase> TargetMethods()
	{
		yield return AccessTools.Method(typeof(StatWorker_SuppressionFallRate), "GetExplanationUnfinalized");
		yield return AccessTools.Method(typeof(StatWorker_SuppressionFallRate), "GetExplanationForTooltip");
	}

	public static void Postfix(StatRequest req, ref string __result)
	{
		float factor = BrandUtility.SuppressionFallFactor(req.Thing as Pawn, out Hediff brand);
		if (factor != 1f && brand != null)
		{
			// Example: a factor of 0.5 appends the brand's label followed by x50%.
			__result = __result.TrimEnd() + "\n   " + brand.LabelBaseCap + ": x" + factor.ToStringPercent();
		}
	}
}
