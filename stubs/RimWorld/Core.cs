// A stand-in of the game (RimWorld) for this mod: its defs, text, log, random numbers, mods and game.
// Not the game: only what the mod uses, doing plain work.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;
        public string description;

        public string LabelCap => label.CapitalizeFirst();

        public virtual void ResolveReferences() { }

        /// <summary>A def's worker of its worker class, handed its def.</summary>
        protected static W NewWorker<W>(Type workerClass, Action<W> bind)
        {
            W worker = (W)Activator.CreateInstance(workerClass);
            bind(worker);
            return worker;
        }

        public override string ToString() => defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();

        public static List<T> AllDefsListForReading => defs;

        public static void Add(T def)
        {
            defs.RemoveAll(d => d.defName == def.defName);
            defs.Add(def);
        }

        public static T GetNamedSilentFail(string defName) => defs.Find(d => d.defName == defName);

        /// <summary>
        /// A name that is not in the database throws KeyNotFoundException in this stub. The game's
        /// GetNamed instead logs an error and returns null.
        /// </summary>
        public static T GetNamed(string defName) => GetNamedSilentFail(defName) ?? throw new KeyNotFoundException(typeof(T).Name + " " + defName);
    }

    public static class GenDefDatabase
    {
        /// <summary>The def type whose database holds defs of this type: the one just below Def.</summary>
        public static Type RootType(Type t)
        {
            while (t.BaseType != typeof(Def)) t = t.BaseType;
            return t;
        }

        private static object Call(Type defType, string method, object arg) =>
            typeof(DefDatabase<>).MakeGenericType(RootType(defType)).GetMethod(method).Invoke(null, new[] { arg });

        public static Def GetDefSilentFail(Type defType, string defName) => Call(defType, "GetNamedSilentFail", defName) as Def;

        public static void Add(Def def) => Call(def.GetType(), "Add", def);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    public static class DefOfHelper
    {
        internal static bool defsLoaded;

        public static void EnsureInitializedInCtor(Type defOf)
        {
            if (!defsLoaded) Log.Warning("Tried to use an uninitialized DefOf of type " + defOf.Name + ".");
        }
    }

    public static class BackCompatibility
    {
        /// <summary>Def names the game has renamed, by def type: none are known to this stand-in.</summary>
        public static readonly Dictionary<(Type, string), string> Renamed = new Dictionary<(Type, string), string>();

        public static string BackCompatibleDefName(Type defType, string defName, bool forDefInjections = false) =>
            Renamed.TryGetValue((defType, defName), out string now) ? now : defName;
    }

    public static class GenTypes
    {
        public static readonly List<System.Reflection.Assembly> Assemblies = new List<System.Reflection.Assembly> { typeof(Def).Assembly };

        public static IEnumerable<Type> AllTypes => Assemblies.SelectMany(a => a.GetTypes());

        public static Type GetTypeInAnyAssembly(string name) =>
            AllTypes.FirstOrDefault(t => t.FullName == name) ?? AllTypes.FirstOrDefault(t => t.Name == name);
    }

    public enum LogLevel { Message, Warning, Error }

    public static class Log
    {
        public static readonly List<(LogLevel level, string text)> Lines = new List<(LogLevel, string)>();
        private static readonly HashSet<int> usedKeys = new HashSet<int>();

        private static void Add(LogLevel level, string text) => Lines.Add((level, text));

        public static void Message(string text) => Add(LogLevel.Message, text);
        public static void Warning(string text) => Add(LogLevel.Warning, text);
        public static void Error(string text) => Add(LogLevel.Error, text);

        public static void ErrorOnce(string text, int key)
        {
            if (usedKeys.Add(key)) Error(text);
        }
    }

    /// <summary>The game's dice: one seedable generator.</summary>
    public static class Rand
    {
        /// <summary>
        /// Draws come from System.Random seeded with 0, so every run gets the same numbers. The
        /// game's Rand uses its own hash-based generator, so a given seed gives a different
        /// sequence here than in the game.
        /// </summary>
        private static Random random = new Random(0);

        public static int Seed { set => random = new Random(value); }

        public static float Value => (float)random.NextDouble();

        public static bool Chance(float chance) => chance >= 1f || chance > 0f && Value < chance;

        public static int RangeInclusive(int min, int max) => max <= min ? min : random.Next(min, max + 1);

        public static int Range(int min, int max) => max <= min ? min : random.Next(min, max);

    }

    public static class GenCollection
    {
        public static T RandomElementWithFallback<T>(this IEnumerable<T> source, T fallback = default)
        {
            List<T> list = source.ToList();
            return list.Count == 0 ? fallback : list[Rand.Range(0, list.Count)];
        }
    }

    public struct NamedArgument
    {
        public object arg;
        public string label;

        public NamedArgument(object arg, string label) { this.arg = arg; this.label = label; }

        public static implicit operator NamedArgument(string s) => new NamedArgument(s, null);
        public static implicit operator NamedArgument(int i) => new NamedArgument(i, null);

        /// <summary>How the argument reads in text: a thing by its short label, a faction by its name.</summary>
        public override string ToString() => arg is Thing t ? t.LabelShort : arg is Faction f ? f.Name : Convert.ToString(arg, CultureInfo.InvariantCulture);
    }

    public static class NamedArgumentUtility
    {
        public static NamedArgument Named(this object arg, string label) => new NamedArgument(arg, label);
    }

    public struct TaggedString
    {
        private readonly string text;

        public TaggedString(string text) { this.text = text; }

        public string RawText => text ?? "";

        public TaggedString CapitalizeFirst() => new TaggedString(RawText.CapitalizeFirst());

        public static implicit operator string(TaggedString s) => s.RawText;
        public static implicit operator TaggedString(string s) => new TaggedString(s);
        public static TaggedString operator +(string a, TaggedString b) => new TaggedString(a + b.RawText);

        public override string ToString() => RawText;
    }

    public static class LanguageDatabase
    {
        /// <summary>The active language's keyed strings: the game's own and those of the loaded mods.</summary>
        public static readonly Dictionary<string, string> Keyed = new Dictionary<string, string>();

        public static void LoadKeyed(string folder)
        {
            if (!Directory.Exists(folder)) return;
            foreach (string file in Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories))
                foreach (var el in System.Xml.Linq.XElement.Load(file).Elements())
                    Keyed[el.Name.LocalName] = el.Value.Replace("\\n", "\n");
        }
    }

    public static class Translator
    {
        /// <summary>The key's text in the active language, with {0}, {1}... and {LABEL} filled from the arguments.</summary>
        public static TaggedString Translate(this string key, params NamedArgument[] args)
        {
            if (!LanguageDatabase.Keyed.TryGetValue(key, out string text))
            {
                Log.ErrorOnce("Translation key not found: " + key, key.GetHashCode());
                return key;
            }
            // Only {0}, {1}... and the exact {label} are replaced here, each with the argument's
            // plain text. The game's formatting also resolves forms such as {PAWN_labelShort} and
            // gendered words, and these stay unreplaced in this stub.
            for (int i = 0; i < args.Length; i++)
            {
                text = text.Replace("{" + i + "}", args[i].ToString());
                if (args[i].label != null) text = text.Replace("{" + args[i].label + "}", args[i].ToString());
            }
            return text;
        }
    }

    public static class GenText
    {
        public static bool NullOrEmpty(this string s) => string.IsNullOrEmpty(s);

        public static string CapitalizeFirst(this string s) => s.NullOrEmpty() ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

        public static string ToStringPercent(this float f) => (f * 100f).ToString("0", CultureInfo.InvariantCulture) + "%";

        public static string ToStringMoney(this float f) => "$" + f.ToString(f >= 10f ? "0" : "0.00", CultureInfo.InvariantCulture);

        /// <summary>Cuts the text to fit the width, ending it with "...".</summary>
        public static string Truncate(this string s, float width, Dictionary<string, string> cache = null)
        {
            // The cache argument is ignored and every call measures the text again. The game's
            // Truncate looks the text up in the cache it is given and stores each cut there.
            if (Text.CalcSize(s).x <= width) return s;
            string cut = s;
            while (cut.Length > 0 && Text.CalcSize(cut + "...").x > width) cut = cut.Substring(0, cut.Length - 1);
            return cut + "...";
        }
    }

    public struct AcceptanceReport
    {
        private readonly string reason;
        private readonly bool accepted;

        private AcceptanceReport(string reason, bool accepted) { this.reason = reason; this.accepted = accepted; }

        public bool Accepted => accepted;
        public string Reason => reason;

        public static implicit operator AcceptanceReport(bool value) => new AcceptanceReport(null, value);
        public static implicit operator AcceptanceReport(string reason) => new AcceptanceReport(reason, false);
        public static implicit operator AcceptanceReport(TaggedString reason) => new AcceptanceReport(reason.RawText, false);
    }

    public static class ModsConfig
    {
        public static bool RoyaltyActive, IdeologyActive, BiotechActive, AnomalyActive, OdysseyActive;
    }

    public class ModMetaData
    {
        public string name;
        public string packageId;
    }

    public static class ModLister
    {
        /// <summary>The mods the player has made active.</summary>
        public static readonly List<ModMetaData> ActiveMods = new List<ModMetaData>();

        public static void SetActive(string packageId, bool active, string name = null)
        {
            ActiveMods.RemoveAll(m => string.Equals(m.packageId, packageId, StringComparison.OrdinalIgnoreCase));
            if (active) ActiveMods.Add(new ModMetaData { packageId = packageId, name = name ?? packageId });
        }

        /// <summary>The active mod with this package id, ignoring case and, when asked, a "_steam" or "_copy" postfix.</summary>
        public static ModMetaData GetActiveModWithIdentifier(string packageId, bool ignorePostfix = false) =>
            ActiveMods.FirstOrDefault(m => string.Equals(ignorePostfix ? Regularize(m.packageId) : m.packageId, packageId, StringComparison.OrdinalIgnoreCase));

        private static string Regularize(string id) => id.EndsWith("_steam") ? id.Substring(0, id.Length - 6) : id.EndsWith("_copy") ? id.Substring(0, id.Length - 5) : id;
    }

    public static class GenFilePaths
    {
        /// <summary>Where settings files are written; a run can point it elsewhere.</summary>
        public static string ConfigFolderPath = Environment.GetEnvironmentVariable("RIMWORLD_CONFIG") ?? Path.Combine(Path.GetTempPath(), "RimWorldStandIn", "Config");
    }

    public class ModContentPack
    {
        public string RootDir;
        public string PackageId;
        public string Name;
        public readonly List<System.Reflection.Assembly> assemblies = new List<System.Reflection.Assembly>();
    }

    public abstract class ModSettings : IExposable
    {
        public Mod Mod;

        public virtual void ExposeData() { }

        public void Write() => Scribe.SaveToFile(LoadedModManager.SettingsPath(Mod, GetType()), "ModSettings", this);
    }

    public abstract class Mod
    {
        private ModSettings modSettings;

        public ModContentPack Content { get; }

        protected Mod(ModContentPack content) { Content = content; }

        /// <summary>The mod's settings, read from its settings file when one was written.</summary>
        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = new T { Mod = this };
                string path = LoadedModManager.SettingsPath(this, typeof(T));
                if (File.Exists(path)) Scribe.LoadFromFile(path, "ModSettings", modSettings);
            }
            return (T)modSettings;
        }

        public virtual void WriteSettings() => modSettings?.Write();

        public virtual void DoSettingsWindowContents(Rect inRect) { }

        public virtual string SettingsCategory() => "";
    }

    public class MessageTypeDef : Def { }

    public class LetterDef : Def { }

    public class LookTargets
    {
        public readonly List<Thing> targets = new List<Thing>();

        public static implicit operator LookTargets(Thing t) => new LookTargets { targets = { t } };
    }

    public class Message
    {
        public string text;
        public MessageTypeDef def;
        public LookTargets lookTargets;
    }

    public static class Messages
    {
        /// <summary>Every message shown, oldest first: the stand-in's screen.</summary>
        public static readonly List<Message> Shown = new List<Message>();

        /// <summary>
        /// The historical flag is ignored and the message is only added to Shown. The game also
        /// keeps historical messages in its message history.
        /// </summary>
        public static void Message(string text, LookTargets lookTargets, MessageTypeDef def, bool historical = true) =>
            Shown.Add(new Message { text = text, def = def, lookTargets = lookTargets });

        public static void Message(string text, MessageTypeDef def, bool historical = true) => Message(text, null, def, historical);
    }

    public class Letter
    {
        public string label, text;
        public LetterDef def;
        public LookTargets lookTargets;
        public Faction relatedFaction;
    }

    public class LetterStack
    {
        public readonly List<Letter> letters = new List<Letter>();

        public void ReceiveLetter(TaggedString label, TaggedString text, LetterDef textLetterDef, LookTargets lookTargets, Faction relatedFaction = null) =>
            letters.Add(new Letter { label = label, text = text, def = textLetterDef, lookTargets = lookTargets, relatedFaction = relatedFaction });
    }

    public class TickManager
    {
        public int ticksGame;

        public int TicksGame => ticksGame;

        /// <summary>One tick of the game: time moves on and every game component ticks.</summary>
        public void DoSingleTick()
        {
            ticksGame++;
            // Only game components tick here. The game's tick also advances its maps, the world
            // and the things scheduled on them.
            foreach (GameComponent component in Current.Game.components) component.GameComponentTick();
        }
    }

    public abstract class GameComponent : IExposable
    {
        public virtual void GameComponentTick() { }

        public virtual void ExposeData() { }
    }

    public class Selector
    {
        public readonly List<object> selected = new List<object>();

        public Thing SingleSelectedThing => selected.Count == 1 ? selected[0] as Thing : null;

        /// <summary>
        /// Selecting here clears the selection first, so one object stays selected. The game's
        /// Select adds the object to what is already selected.
        /// </summary>
        public void Select(object obj)
        {
            selected.Clear();
            selected.Add(obj);
        }
    }

    public class Game : IExposable
    {
        public List<GameComponent> components = new List<GameComponent>();
        public TickManager tickManager = new TickManager();
        public FactionManager factionManager = new FactionManager();
        public WorldPawns worldPawns = new WorldPawns();
        public List<Map> maps = new List<Map>();
        public List<RimWorld.Planet.Caravan> caravans = new List<RimWorld.Planet.Caravan>();
        public LetterStack letterStack = new LetterStack();
        public HistoryEventsManager historyEventsManager = new HistoryEventsManager();
        public Selector selector = new Selector();

        /// <summary>A new game holds the player's faction and every game component of the loaded assemblies.</summary>
        public Game()
        {
            Current.Game = this;
            factionManager.Add(new Faction { def = FactionDefOf.PlayerColony, Name = "Colony" });
            foreach (Type t in GenTypes.AllTypes.Where(t => t.IsSubclassOf(typeof(GameComponent)) && !t.IsAbstract))
                components.Add((GameComponent)Activator.CreateInstance(t, this));
        }

        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();

        public void ExposeData()
        {
            Scribe_Values.Look(ref tickManager.ticksGame, "ticksGame");
            Scribe_Deep.Look(ref factionManager, "factionManager");
            Scribe_Collections.Look(ref maps, "maps", LookMode.Deep);
            Scribe_Deep.Look(ref worldPawns, "worldPawns");
            Scribe_Collections.Look(ref caravans, "caravans", LookMode.Deep);
            foreach (GameComponent component in components) Scribe.ExposeInto(component, component.GetType().Name);
        }
    }

    public static class Current
    {
        public static Game Game;
    }

    public static class Find
    {
        public static FactionManager FactionManager => Current.Game?.factionManager;
        public static TickManager TickManager => Current.Game?.tickManager;
        public static WorldPawns WorldPawns => Current.Game?.worldPawns;
        public static LetterStack LetterStack => Current.Game?.letterStack;
        public static List<Map> Maps => Current.Game?.maps;
        public static Map AnyPlayerHomeMap => Maps?.FirstOrDefault(m => m.IsPlayerHome);
        public static Selector Selector => Current.Game?.selector;
        public static HistoryEventsManager HistoryEventsManager => Current.Game?.historyEventsManager;
    }

    public static class GameDataSaveLoader
    {
        public static void SaveGame(string path) => Scribe.SaveToFile(path, "game", Current.Game);

        /// <summary>Loads a saved game in place of the current one: a new game, its components built anew, filled from the file.</summary>
        public static Game LoadGame(string path)
        {
            Game game = new Game();
            game.factionManager = null;
            Scribe.LoadFromFile(path, "game", game);
            return game;
        }
    }

    public static class GenDate
    {
        public const int TicksPerHour = 2500;
        public const int TicksPerDay = 60000;

        public static string ToStringTicksToPeriod(this int numTicks)
        {
            int days = numTicks / TicksPerDay, hours = numTicks % TicksPerDay / TicksPerHour;
            return days > 0 ? days + " days " + hours + " hours" : hours + " hours";
        }
    }
}

namespace Verse.Sound
{
    public static class SoundStarter
    {
        /// <summary>Every sound played, in order: the stand-in's speaker.</summary>
        public static readonly List<SoundDef> Played = new List<SoundDef>();

        /// <summary>
        /// The onlyThisMap argument is ignored and every sound is recorded. The game plays the
        /// sound only when that map is the one being shown.
        /// </summary>
        public static void PlayOneShotOnCamera(this SoundDef soundDef, Map onlyThisMap = null) => Played.Add(soundDef);
    }
}
