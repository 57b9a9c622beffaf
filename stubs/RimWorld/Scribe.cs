// A stand-in of the game's saving and loading (Scribe) for this mod: an IExposable tree to an XML file
// and back, in the game's passes. Not the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Verse
{
    /// <summary>
    /// Saves an IExposable tree to an XML file and reads it back in three passes over the loaded
    /// objects, with the shared static mode and current node telling each Look call whether to
    /// write, read values, resolve references or do post-load work.
    /// </summary>
    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs, PostLoadInit }

    public enum LookMode { Undefined, Value, Deep, Reference, Def }

    public interface IExposable
    {
        void ExposeData();
    }

    public interface ILoadReferenceable
    {
        string GetUniqueLoadID();
    }

    public static class Scribe
    {
        public static LoadSaveMode mode;

        internal static XElement node;
        private static readonly List<(IExposable obj, XElement node)> loaded = new List<(IExposable, XElement)>();
        private static readonly Dictionary<string, ILoadReferenceable> byId = new Dictionary<string, ILoadReferenceable>();

        public static void SaveToFile(string path, string rootLabel, IExposable root)
        {
            XElement doc = new XElement("savegame");
            mode = LoadSaveMode.Saving;
            node = doc;
            try { ExposeInto(root, rootLabel); }
            finally { mode = LoadSaveMode.Inactive; node = null; }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            doc.Save(path);
        }

        /// <summary>Fills root from the file: every value and object first, then references, then post-load work.</summary>
        public static void LoadFromFile(string path, string rootLabel, IExposable root)
        {
            node = XElement.Load(path);
            try
            {
                mode = LoadSaveMode.LoadingVars;
                ExposeInto(root, rootLabel);
                foreach (LoadSaveMode pass in new[] { LoadSaveMode.ResolvingCrossRefs, LoadSaveMode.PostLoadInit })
                {
                    mode = pass;
                    foreach (var (obj, el) in loaded.ToList())
                    {
                        node = el;
                        obj.ExposeData();
                    }
                }
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
                node = null;
                loaded.Clear();
                byId.Clear();
            }
        }

        /// <summary>Saves or loads an object that already exists under this label.</summary>
        public static void ExposeInto(IExposable obj, string label)
        {
            if (mode == LoadSaveMode.Saving)
            {
                XElement el = new XElement(label, new XAttribute("Class", obj.GetType().FullName));
                node.Add(el);
                Within(el, obj.ExposeData);
            }
            else if (mode == LoadSaveMode.LoadingVars && node.Element(label) is XElement found)
            {
                Load(obj, found);
            }
        }

        private static void Load(IExposable obj, XElement el)
        {
            Within(el, obj.ExposeData);
            loaded.Add((obj, el));
            if (obj is ILoadReferenceable r) byId[r.GetUniqueLoadID()] = r;
        }

        internal static void Within(XElement el, Action action)
        {
            XElement parent = node;
            node = el;
            try { action(); }
            finally { node = parent; }
        }

        internal static T MakeAndLoad<T>(XElement el, object[] ctorArgs)
        {
            Type type = el.Attribute("Class") is XAttribute cls ? GenTypes.GetTypeInAnyAssembly(cls.Value) : typeof(T);
            T obj = (T)Activator.CreateInstance(type, ctorArgs);
            Load((IExposable)obj, el);
            return obj;
        }

        internal static T Resolve<T>(string id)
        {
            if (id == "null") return default;
            if (byId.TryGetValue(id, out ILoadReferenceable found) && found is T t) return t;
            Log.Warning("Could not resolve reference to " + typeof(T).Name + " with id " + id);
            return default;
        }

        internal static string Write(object value) =>
            value is Def def ? def.defName : value is Type type ? type.FullName : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal static object Parse(string text, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text);
            if (typeof(Def).IsAssignableFrom(type)) return GenDefDatabase.GetDefSilentFail(type, text);
            if (type == typeof(Type)) return GenTypes.GetTypeInAnyAssembly(text);
            if (type == typeof(IntVec3)) return IntVec3.FromString(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        internal static LookMode ModeFor(Type type, LookMode mode) =>
            mode != LookMode.Undefined ? mode : typeof(Def).IsAssignableFrom(type) ? LookMode.Def : typeof(IExposable).IsAssignableFrom(type) ? LookMode.Deep : LookMode.Value;
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (value != null && (forceSave || !EqualityComparer<T>.Default.Equals(value, defaultValue)))
                    Scribe.node.Add(new XElement(label, Scribe.Write(value)));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement el = Scribe.node.Element(label);
                value = el == null ? defaultValue : (T)Scribe.Parse(el.Value, typeof(T));
            }
        }
    }

    public static class Scribe_References
    {
        public static void Look<T>(ref T refee, string label, bool saveDestroyedThings = false) where T : ILoadReferenceable
        {
            if (Scribe.mode == LoadSaveMode.Saving && refee != null)
                Scribe.node.Add(new XElement(label, refee.GetUniqueLoadID()));
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
                refee = Scribe.node.Element(label) is XElement el ? Scribe.Resolve<T>(el.Value) : default;
        }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label, params object[] ctorArgs) where T : IExposable
        {
            if (Scribe.mode == LoadSaveMode.Saving && target != null)
                Scribe.ExposeInto(target, label);
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
                target = Scribe.node.Element(label) is XElement el ? Scribe.MakeAndLoad<T>(el, ctorArgs) : default;
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Undefined, params object[] ctorArgs)
        {
            LookMode mode = Scribe.ModeFor(typeof(T), lookMode);
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (list == null) return;
                XElement el = new XElement(label);
                Scribe.node.Add(el);
                foreach (T item in list)
                {
                    if (mode == LookMode.Deep) Scribe.Within(el, () => Scribe.ExposeInto((IExposable)item, "li"));
                    else el.Add(new XElement("li", Item(item, mode)));
                }
                return;
            }
            XElement found = Scribe.node.Element(label);
            if (Scribe.mode == LoadSaveMode.LoadingVars && mode != LookMode.Reference)
                list = found?.Elements("li").Select(li => mode == LookMode.Deep ? Scribe.MakeAndLoad<T>(li, ctorArgs) : (T)Scribe.Parse(li.Value, typeof(T))).ToList();
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs && mode == LookMode.Reference)
                list = found?.Elements("li").Select(li => Scribe.Resolve<T>(li.Value)).ToList();
        }

        /// <summary>A dictionary as two lists; it is built once references can be resolved.</summary>
        public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyLookMode, LookMode valueLookMode, ref List<K> keysWorkingList, ref List<V> valuesWorkingList)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (dict == null) return;
                Scribe.node.Add(new XElement(label,
                    new XElement("keys", dict.Keys.Select(k => new XElement("li", Item(k, Scribe.ModeFor(typeof(K), keyLookMode))))),
                    new XElement("values", dict.Values.Select(v => new XElement("li", Item(v, Scribe.ModeFor(typeof(V), valueLookMode)))))));
            }
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
            {
                XElement el = Scribe.node.Element(label);
                if (el == null) { dict = null; return; }
                keysWorkingList = el.Element("keys").Elements("li").Select(li => Value<K>(li.Value, Scribe.ModeFor(typeof(K), keyLookMode))).ToList();
                valuesWorkingList = el.Element("values").Elements("li").Select(li => Value<V>(li.Value, Scribe.ModeFor(typeof(V), valueLookMode))).ToList();
                dict = new Dictionary<K, V>();
                for (int i = 0; i < keysWorkingList.Count; i++)
                {
                    if (keysWorkingList[i] == null) Log.Warning("Dropped a null key from " + label);
                    else dict[keysWorkingList[i]] = valuesWorkingList[i];
                }
            }
        }

        private static string Item(object item, LookMode mode) =>
            mode == LookMode.Reference ? ((ILoadReferenceable)item)?.GetUniqueLoadID() ?? "null" : Scribe.Write(item);

        private static T Value<T>(string text, LookMode mode) => mode == LookMode.Reference ? Scribe.Resolve<T>(text) : (T)Scribe.Parse(text, typeof(T));
    }
}
