using HarmonyLib;
using RimWorld;
using Verse;

namespace PrinoLor;

/// draws the registered lines after the slave price listing on the visitor tab, for the
/// pawn the tab shows; falls back to the single selected pawn when ITab.SelPawn cannot be bound.
[HarmonyPatch(typeof(ITab_Pawn_Visitor), "DoSlavePriceListing")]
public static class Patch_SlaveTabLines
{
    private static System.Func<ITab, Pawn> selPawn;

    private static bool bound;

    public static void Postfix(ITab_Pawn_Visitor __instance, Listing_Standard listing) =>
        SlaveTabLines.Draw(listing, PawnOf(__instance));

    public static Pawn PawnOf(ITab tab)
    {
        if (!bound)
        {
            // Set before the attempt, so a failed binding is not retried on every draw.
            bound = true;
            try
            {
                System.Reflection.MethodInfo getter = AccessTools.PropertyGetter(typeof(ITab), "SelPawn");
                if (getter != null)
                {
                    selPawn = AccessTools.MethodDelegate<System.Func<ITab, Pawn>>(getter);
                }
            }
            catch (System.Exception e)
            {
                Log.Warning("[PrinoLor] ITab.SelPawn not found, the slave tab uses the selection instead: " + e.Message);
                selPawn = null;
            }
        }
        if (tab != null && selPawn != null)
        {
            return selPawn(tab);
        }
        // The fallback returns null when zero or several things are selected, and Draw then does
        // nothing.
        return Find.Selector?.SingleSelectedThing as Pawn;
    }
}
