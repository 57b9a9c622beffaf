// A stand-in of the game's own data and of its loading of a mod, for this mod. Not the game: the defs
// and strings of the game that the mod names, and the host's part of starting it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;

namespace Verse
{
    public class SoundDef : Def { }

    /// <summary>The host's part: the game's own data, and loading a mod folder as the game does.</summary>
    public static class LoadedModManager
    {
        public static readonly List<Mod> ModHandles = new List<Mod>();

        public static string SettingsPath(Mod mod, Type settingsType) =>
            Path.Combine(GenFilePaths.ConfigFolderPath, "Mod_" + mod.Content.PackageId + "_" + settingsType.Name + ".xml");

        /// <summary>Loads a mod folder: its About, Keyed strings and assemblies; builds its Mod classes; reads its defs;
        /// fills the DefOf classes; runs the static constructors marked to run at start-up.</summary>
        public static ModContentPack LoadMod(string folder)
        {
            GameData.Make();
            XElement about = XElement.Load(Path.Combine(folder, "About", "About.xml"));
            ModContentPack content = new ModContentPack { RootDir = folder, PackageId = about.Element("packageId")?.Value, Name = about.Element("name")?.Value };
            ModLister.SetActive(content.PackageId, true, content.Name);
            LanguageDatabase.LoadKeyed(Path.Combine(folder, "Languages", "English", "Keyed"));
            string assemblies = Path.Combine(folder, "Assemblies");
            if (Directory.Exists(assemblies))
                foreach (string file in Directory.GetFiles(assemblies, "*.dll"))
                    content.assemblies.Add(LoadAssembly(file));
            GenTypes.Assemblies.AddRange(content.assemblies.Except(GenTypes.Assemblies));
            List<Type> types = content.assemblies.SelectMany(a => a.GetTypes()).ToList();
            foreach (Type t in types.Where(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract))
                ModHandles.Add((Mod)Activator.CreateInstance(t, content));
            if (Directory.Exists(Path.Combine(folder, "Defs"))) DirectXmlLoader.LoadDefs(Path.Combine(folder, "Defs"));
            DefOfHelper.defsLoaded = true;
            // A DefOf field whose name matches no def is left null here without any message. The
            // game logs an error for such a field unless it is marked MayRequire.
            foreach (Type t in types.Where(t => t.IsDefined(typeof(DefOf), false)))
                foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => typeof(Def).IsAssignableFrom(f.FieldType)))
                    f.SetValue(null, GenDefDatabase.GetDefSilentFail(f.FieldType, f.Name));
            foreach (Type t in types.Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
                RuntimeHelpers.RunClassConstructor(t.TypeHandle);
            return content;
        }

        /// <summary>The player makes another mod active: the stand-ins of the other mods (OtherMods) are loaded with it.</summary>
        public static void LoadOtherMod(string packageId, string name)
        {
            ModLister.SetActive(packageId, true, name);
            Assembly others = Assembly.Load(new AssemblyName("OtherMods"));
            if (!GenTypes.Assemblies.Contains(others)) GenTypes.Assemblies.Add(others);
        }

        /// <summary>The program may already hold the assembly (as a test does); else it is loaded from the folder.</summary>
        private static Assembly LoadAssembly(string file)
        {
            AssemblyName name = AssemblyName.GetAssemblyName(file);
            try { return Assembly.Load(name); }
            catch (FileNotFoundException) { return Assembly.LoadFrom(file); }
        }
    }

    /// <summary>Reads defs from XML: fields by element name, "li" list items, a Class attribute for a subclass,
    /// types by name, and def references by defName resolved once all are read.</summary>
    public static class DirectXmlLoader
    {
        private static readonly List<Action> crossRefs = new List<Action>();

        public static void LoadDefs(string folder)
        {
            List<Def> loaded = new List<Def>();
            foreach (string file in Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories))
                foreach (XElement el in XElement.Load(file).Elements())
                {
                    // Name, ParentName and Abstract attributes are not read, and no patches are
                    // applied. An abstract parent is loaded as a def of its own and a child
                    // inherits nothing from it. The game merges parents into children and skips
                    // abstract defs before reading.
                    Def def = (Def)ReadObject(el, GenTypes.GetTypeInAnyAssembly(el.Name.LocalName));
                    GenDefDatabase.Add(def);
                    loaded.Add(def);
                }
            crossRefs.ForEach(a => a());
            crossRefs.Clear();
            loaded.ForEach(d => d.ResolveReferences());
        }

        private static object ReadObject(XElement el, Type type)
        {
            if (el.Attribute("Class") is XAttribute cls) type = GenTypes.GetTypeInAnyAssembly(cls.Value);
            object obj = Activator.CreateInstance(type);
            foreach (XElement child in el.Elements())
            {
                FieldInfo field = type.GetField(child.Name.LocalName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field == null) Log.Error("XML error: " + type.Name + " has no field " + child.Name.LocalName);
                else field.SetValue(obj, ReadValue(child, field.FieldType, v => field.SetValue(obj, v)));
            }
            return obj;
        }

        private static object ReadValue(XElement el, Type type, Action<object> setLater)
        {
            if (typeof(Def).IsAssignableFrom(type) && !el.HasElements)
            {
                string defName = el.Value.Trim();
                // A def name that resolves to nothing throws InvalidDataException when the
                // cross-references run, which stops the load. The game logs a cross-reference
                // error and carries on.
                crossRefs.Add(() => setLater(GenDefDatabase.GetDefSilentFail(type, defName) ?? throw new InvalidDataException("No " + type.Name + " named " + defName)));
                return null;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                Type itemType = type.GetGenericArguments()[0];
                foreach (XElement li in el.Elements("li"))
                {
                    int index = list.Add(itemType.IsValueType ? Activator.CreateInstance(itemType) : null);
                    list[index] = ReadValue(li, itemType, v => list[index] = v);
                }
                return list;
            }
            return el.HasElements || el.Attribute("Class") != null ? ReadObject(el, type) : Scribe.Parse(el.Value.Trim(), type);
        }
    }

    /// <summary>The game's own defs and strings that the mod names.</summary>
    public static class GameData
    {
        private static T Add<T>(T def) where T : Def
        {
            GenDefDatabase.Add(def);
            return def;
        }

        private static ThoughtDef Thought(string defName, string label, float mood) =>
            Add(new ThoughtDef { defName = defName, label = label, stages = { new ThoughtStage { label = label, baseMoodEffect = mood } } });

        public static void Make()
        {
            if (ThingDefOf.Human != null) return;
            BodyPartDef torso = Add(new BodyPartDef { defName = "Torso", label = "torso", hitPoints = 40f });
            BodyDef human = Add(new BodyDef { defName = "Human", label = "human", corePart = new BodyPartRecord { def = torso } });
            ThingDefOf.Human = Add(new ThingDef { defName = "Human", label = "human", category = ThingCategory.Pawn, thingClass = typeof(Pawn), marketValue = 1750f,
                race = new RaceProperties { humanlike = true, body = human } });
            PawnKindDefOf.Colonist = Add(new PawnKindDef { defName = "Colonist", label = "colonist", race = ThingDefOf.Human });
            PawnKindDefOf.Slave = Add(new PawnKindDef { defName = "Slave", label = "slave", race = ThingDefOf.Human });
            FactionDefOf.PlayerColony = Add(new FactionDef { defName = "PlayerColony", label = "colony", isPlayer = true });
            StatDefOf.SlaveSuppressionFallRate = Add(new StatDef { defName = "SlaveSuppressionFallRate", label = "suppression fall rate", workerClass = typeof(StatWorker_SuppressionFallRate), defaultBaseValue = 0.2f });
            StatDefOf.TradePriceImprovement = Add(new StatDef { defName = "TradePriceImprovement", label = "trade price improvement", maxValue = 0.35f });
            DamageDefOf.Burn = Add(new DamageDef { defName = "Burn", label = "burn",
                hediff = Add(new HediffDef { defName = "Burn", label = "burn", hediffClass = typeof(HediffWithComps), comps = new List<HediffCompProperties> { new HediffCompProperties_Infecter() } }) });
            DamageDefOf.SurgicalCut = Add(new DamageDef { defName = "SurgicalCut", label = "surgical cut", hediff = Add(new HediffDef { defName = "SurgicalCut", label = "surgical cut" }) });
            TraitDefOf.Kind = Add(new TraitDef { defName = "Kind", label = "kind" });
            SlaveInteractionModeDefOf.Suppress = Add(new SlaveInteractionModeDef { defName = "Suppress", label = "suppress" });
            SlaveInteractionModeDefOf.Emancipate = Add(new SlaveInteractionModeDef { defName = "Emancipate", label = "emancipate" });
            SlaveInteractionModeDefOf.Execute = Add(new SlaveInteractionModeDef { defName = "Execute", label = "execute" });
            SlaveInteractionModeDefOf.Imprison = Add(new SlaveInteractionModeDef { defName = "Imprison", label = "imprison" });
            ThoughtDefOf.KnowColonistExecuted = Thought("KnowColonistExecuted", "colonist executed", -5f);
            ThoughtDefOf.KnowColonistOrganHarvested = Thought("KnowColonistOrganHarvested", "colonist's organ harvested", -4f);
            ThoughtDefOf.KnowColonistDied = Thought("KnowColonistDied", "colonist died", -3f);
            ThoughtDefOf.ColonistLost = Thought("ColonistLost", "colonist lost", -2f);
            ThoughtDefOf.ColonistBanished = Thought("ColonistBanished", "colonist banished", -3f);
            ThoughtDefOf.XenokinDied = Thought("XenokinDied", "xenokin died", -2f);
            ThoughtDefOf.BotchedSurgery = Thought("BotchedSurgery", "botched surgery", -3f);
            ThoughtDefOf.ObservedGibbetCage = Thought("ObservedGibbetCage", "gibbet cage", -3f);
            ThoughtDefOf.ButcheredHumanlikeCorpse = Thought("ButcheredHumanlikeCorpse", "butchered humanlike", -6f);
            ThoughtDefOf.KnowButcheredHumanlikeCorpse = Thought("KnowButcheredHumanlikeCorpse", "know butchered humanlike", -4f);
            HistoryEventDefOf.SoldSlave = Add(new HistoryEventDef { defName = "SoldSlave", label = "sold slave", thought = Thought("SoldSlave", "slave sold", -3f) });
            HistoryEventDefOf.GotBlinded = Add(new HistoryEventDef { defName = "GotBlinded", label = "got blinded", thought = Thought("Blinded", "blinded", -4f) });
            HistoryEventDefOf.GotScarified = Add(new HistoryEventDef { defName = "GotScarified", label = "got scarified", thought = Thought("Scarified", "scarified", -2f) });
            LetterDefOf.NegativeEvent = Add(new LetterDef { defName = "NegativeEvent" });
            LetterDefOf.PositiveEvent = Add(new LetterDef { defName = "PositiveEvent" });
            MessageTypeDefOf.NeutralEvent = Add(new MessageTypeDef { defName = "NeutralEvent" });
            MessageTypeDefOf.NegativeEvent = Add(new MessageTypeDef { defName = "NegativeEvent" });
            MessageTypeDefOf.RejectInput = Add(new MessageTypeDef { defName = "RejectInput" });
            SoundDefOf.Tick_High = Add(new SoundDef { defName = "Tick_High" });
            foreach (var (key, text) in new[] {
                ("JoinsAsSlave", "Joins as slave"), ("JoinsAsColonist", "Joins as colonist"),
                ("JoinsAsSlaveDesc", "Bought, this person joins the colony as a slave."), ("JoinsAsColonistDesc", "Bought, this person joins the colony as a colonist."),
                ("CaptiveDesc", "A captive of the colony."), ("TraderWillNotTrade", "Will not trade") })
                LanguageDatabase.Keyed[key] = text;
        }
    }
}

namespace RimWorld
{
    using Verse;

    /// <summary>
    /// These hold only the defs that GameData.Make sets directly. The game's DefOf classes carry
    /// the DefOf attribute and are bound by field name from the loaded defs.
    /// </summary>
    public static class ThingDefOf { public static ThingDef Human; }
    public static class PawnKindDefOf { public static PawnKindDef Colonist, Slave; }
    public static class FactionDefOf { public static FactionDef PlayerColony; }
    public static class StatDefOf { public static StatDef SlaveSuppressionFallRate, TradePriceImprovement; }
    public static class DamageDefOf { public static DamageDef Burn, SurgicalCut; }
    public static class TraitDefOf { public static TraitDef Kind; }
    public static class SlaveInteractionModeDefOf { public static SlaveInteractionModeDef Suppress, Emancipate, Execute, Imprison; }
    public static class HistoryEventDefOf { public static HistoryEventDef SoldSlave, GotBlinded, GotScarified; }
    public static class LetterDefOf { public static LetterDef NegativeEvent, PositiveEvent; }
    public static class MessageTypeDefOf { public static MessageTypeDef NeutralEvent, NegativeEvent, RejectInput; }
    public static class SoundDefOf { public static SoundDef Tick_High; }

    public static class ThoughtDefOf
    {
        public static ThoughtDef KnowColonistExecuted, KnowColonistOrganHarvested, KnowColonistDied, ColonistLost, ColonistBanished, XenokinDied,
            BotchedSurgery, ObservedGibbetCage, ButcheredHumanlikeCorpse, KnowButcheredHumanlikeCorpse;
    }
}
