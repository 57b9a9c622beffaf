using System.Linq;
using HarmonyLib;
using PrinoLor;
using RimWorld;
using Verse;
using Xunit;

namespace PrinoLor.Tests;

public class StartupTests
{
    [Fact]
    public void StartupAppliesEveryPatchClassWithNoneFailed()
    {
        _ = TestGame.Content;
        int patchClasses = typeof(PrinoLorStartup).Assembly.GetTypes().Count(t => t.IsDefined(typeof(HarmonyPatch), false));
        string line = TestGame.StartupLog.Select(l => l.text).Single(t => t.StartsWith("[PrinoLor]") && t.Contains("patches applied"));
        Assert.Equal("[PrinoLor] " + patchClasses + " patches applied", line);
        Assert.DoesNotContain(TestGame.StartupLog, l => l.level == LogLevel.Error);
    }

    [Fact]
    public void LoadingTheModFolderFindsItsDefsStringsAndComponents()
    {
        Map map = TestGame.Start();
        HediffDef brand = SolvitroDefOf.PrinoLor_SlaveBrand;
        Assert.Equal("PrinoLor_SlaveBrand", brand.defName);
        Assert.Contains(brand.comps, c => c is HediffCompProperties_BrandOwner);
        Assert.True(BrandUtility.SuppressionFallFactor(Branded(map), out _) < 1f);
        Assert.IsType<Recipe_BrandSlave>(DefDatabase<RecipeDef>.GetNamed("PrinoLor_BrandSlave").Worker);
        Assert.IsType<Recipe_RebrandSlave>(DefDatabase<RecipeDef>.GetNamed("PrinoLor_RebrandSlave").Worker);
        Assert.Contains(ThingDefOf.Human.AllRecipes, r => r.defName == "PrinoLor_BrandSlave");
        Assert.IsType<ThoughtWorker_Branded>(DefDatabase<ThoughtDef>.GetNamed("PrinoLor_Branded").Worker);
        Assert.Equal("Trade", "PrinoLor_TabTrade".Translate().RawText);
        Assert.NotNull(Current.Game.GetComponent<GameComponent_SolvitroRunaways>());
        Assert.NotNull(Current.Game.GetComponent<GameComponent_TimeAsSlave>());
    }

    private static Pawn Branded(Map map)
    {
        Pawn pawn = TestGame.Colonist(map);
        BrandUtility.Brand(pawn, Faction.OfPlayer);
        return pawn;
    }
}
