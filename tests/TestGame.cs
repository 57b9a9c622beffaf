/*
 * Holds the mod load and the per-test game setup that the tests share. The mod folder is found by
 * walking up from the test binaries to the folder that holds About/About.xml. Content loads it
 * once, on first use, and keeps what loading logged. Start forces that load, resets the mod's
 * settings and the static game state, then builds a new game with one home map and a colonist.
 * Every helper works on static state, which is why the assembly turns off test parallelization.
 */
using System;
using System.IO;
using System.Linq;
using PrinoLor;
using RimWorld;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrinoLor.Tests;

/// <summary>The repository's mod folder loaded once into the game's stand-in, as the game loads it, and a new
/// game for each test with a player home map.</summary>
public static class TestGame
{
    public static readonly string ModFolder = FindModFolder();
    private static ModContentPack content;

    /// <summary>What the game logged while it loaded the mod.</summary>
    public static System.Collections.Generic.List<(LogLevel level, string text)> StartupLog;

    private static string FindModFolder()
    {
        string folder = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(folder, "About", "About.xml"))) folder = Path.GetDirectoryName(folder);
        return folder;
    }

    public static ModContentPack Content
    {
        get
        {
            if (content == null)
            {
                // Each run gets a new, empty config folder under the temp path, so settings saved
                // during tests land there.
                GenFilePaths.ConfigFolderPath = Path.Combine(Path.GetTempPath(), "PrinoLorTests", Guid.NewGuid().ToString("N"));
                ModsConfig.IdeologyActive = true;
                content = LoadedModManager.LoadMod(ModFolder);
                // The log is copied here because Start clears Log.Lines before every test, which
                // would otherwise drop the messages from loading.
                StartupLog = Log.Lines.ToList();
            }
            return content;
        }
    }

    public static PrinoLorMod Mod => (PrinoLorMod)LoadedModManager.ModHandles.Single(m => m is PrinoLorMod);

    /// <summary>A new game with Ideology, the default settings, a home map and one free colonist on it.</summary>
    public static Map Start()
    {
        // Touching Content loads the mod on the first call and does nothing on later ones.
        _ = Content;
        ModsConfig.IdeologyActive = true;
        PrinoLorSettings defaults = new PrinoLorSettings();
        // Copies each public instance field declared on PrinoLorSettings, constants excluded, from
        // a fresh instance onto the shared settings object, so a value one test changes does not
        // carry into the next.
        foreach (var field in typeof(PrinoLorSettings).GetFields().Where(f => f.DeclaringType == typeof(PrinoLorSettings) && !f.IsStatic && !f.IsLiteral))
            field.SetValue(PrinoLorMod.Settings, field.GetValue(defaults));
        Messages.Shown.Clear();
        Log.Lines.Clear();
        // A fixed seed and zero failure and redress chances make random rolls repeat the same way
        // on each run. The other statics go back to defaults in case an earlier test changed them
        // or left a trade open.
        Rand.Seed = 1;
        Recipe_Surgery.FailChance = 0f;
        PawnGenerator.RedressChance = 0f;
        StorytellerUtilityPopulation.PopulationIntent = 1f;
        TradeSession.Close();
        // The result is discarded: the constructor is relied on to make itself Current.Game, which
        // the next lines use.
        new Game();
        Map map = new Map();
        Current.Game.maps.Add(map);
        Spawn(map, "Colonist", Faction.OfPlayer);
        return map;
    }

    public static Faction AddFaction(string name, TechLevel tech = TechLevel.Industrial)
    {
        FactionDef def = new FactionDef { defName = name, techLevel = tech };
        DefDatabase<FactionDef>.Add(def);
        Faction faction = new Faction { def = def, Name = name };
        Current.Game.factionManager.Add(faction);
        return faction;
    }

    public static Pawn Spawn(Map map, string name, Faction faction)
    {
        Pawn pawn = PawnGenerator.GeneratePawn(PawnKindDefOf.Colonist, faction);
        pawn.name = name;
        GenSpawn.Spawn(pawn, CellFinder.StandableCellNear(map.Center, map), map);
        return pawn;
    }

    /// <summary>A slave of the colony, taken from the faction.</summary>
    public static Pawn Slave(Map map, string name, Faction from)
    {
        Pawn pawn = Spawn(map, name, from);
        pawn.guest.SetGuestStatus(Faction.OfPlayer, GuestStatus.Slave);
        return pawn;
    }

    /// <summary>
    /// Finds the pawn that Start spawned under that name; First throws when there is none.
    /// </summary>
    public static Pawn Colonist(Map map) => map.mapPawns.AllPawns.First(p => p.LabelShort == "Colonist");
}
