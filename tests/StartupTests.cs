/*
 * Confirms that startup applies every Harmony patch class in the mod's assembly and logs no error.
 * The logged count is compared with a count of the types marked with HarmonyPatch.
 */
using System.Linq;
using HarmonyLib;
using PrinoLor;
using Verse;
using Xunit;

namespace PrinoLor.Tests;

public class StartupTests
{
    [Fact]
    public void StartupAppliesEveryPatchClassWithNoneFailed()
    {
        // Touching Content is enough to run startup, which fills StartupLog.
        _ = TestGame.Content;
        int patchClasses = typeof(PrinoLorStartup).Assembly.GetTypes().Count(t => t.IsDefined(typeof(HarmonyPatch), false));
        string line = TestGame.StartupLog.Select(l => l.text).Single(t => t.StartsWith("[PrinoLor]") && t.Contains("patches applied"));
        Assert.Equal("[PrinoLor] " + patchClasses + " patches applied", line);
        Assert.DoesNotContain(TestGame.StartupLog, l => l.level == LogLevel.Error);
    }
}
