// The start: does the host's part of the game for this repository's mod folder, and no more. It loads
// the mod into the game's stand-in with Ideology active, starts a game, ticks it, and prints what the
// game logged, the mod's defs and one of its strings.
using System;
using System.IO;
using RimWorld;
using Verse;

string folder = AppContext.BaseDirectory;
while (!File.Exists(Path.Combine(folder, "About", "About.xml"))) folder = Path.GetDirectoryName(folder);

ModsConfig.IdeologyActive = true;
ModContentPack mod = LoadedModManager.LoadMod(folder);
Game game = new Game();
for (int i = 0; i < 500; i++) game.tickManager.DoSingleTick();

Console.WriteLine("Loaded " + mod.Name + " (" + mod.PackageId + ") from " + folder);
foreach (var (level, text) in Log.Lines) Console.WriteLine(level + ": " + text);
foreach (HediffDef def in DefDatabase<HediffDef>.AllDefsListForReading.FindAll(d => d.defName.StartsWith("PrinoLor")))
    Console.WriteLine("HediffDef " + def.defName + ": " + def.label);
foreach (RecipeDef def in DefDatabase<RecipeDef>.AllDefsListForReading.FindAll(d => d.defName.StartsWith("PrinoLor")))
    Console.WriteLine("RecipeDef " + def.defName + ": " + def.Worker.GetType().Name);
foreach (ThoughtDef def in DefDatabase<ThoughtDef>.AllDefsListForReading.FindAll(d => d.defName.StartsWith("PrinoLor")))
    Console.WriteLine("ThoughtDef " + def.defName + ": " + def.Worker.GetType().Name);
Console.WriteLine("Game components: " + string.Join(", ", game.components.ConvertAll(c => c.GetType().Name)) + "; " + game.tickManager.TicksGame + " ticks");
Console.WriteLine("PrinoLor_TabTrade: " + "PrinoLor_TabTrade".Translate());
