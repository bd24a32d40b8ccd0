// Stands in for the game's assemblies (UnityEngine, Verse): the engine's part that the mod and its host call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
    }

    public struct Vector3 { public float x, y, z; }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static int FloorToInt(float f) => (int)MathF.Floor(f);
    }
}

namespace Verse
{
    public class Def { public string defName, label, description; }

    public static class DefDatabase<T> where T : Def
    {
        public static IEnumerable<T> AllDefs => LoadedModManager.defs.OfType<T>();
        public static T GetNamedSilentFail(string defName) => AllDefs.FirstOrDefault(d => d.defName == defName);
        /// <summary>
        /// Throws on an unknown name here; the game's GetNamed logs an error and returns null.
        /// </summary>
        public static T GetNamed(string defName) => GetNamedSilentFail(defName) ?? throw new ArgumentException($"No {typeof(T).Name} named {defName}");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartupAttribute : Attribute { }

    public class ModContentPack { public string PackageId; }

    // The game's start: loads one mod folder and its code, then starts the mod.
    public static class LoadedModManager
    {
        public static readonly List<Def> defs = new List<Def>();
        public static readonly List<Mod> runningMods = new List<Mod>();
        public static string ConfigFolderPath = Path.Combine(Path.GetTempPath(), "GameConfig");
        static List<Type> types;

        public static void LoadAllPlayData(string modFolder, Assembly modAssembly)
        {
            types = typeof(Def).Assembly.GetTypes().Concat(modAssembly.GetTypes()).ToList();
            XElement about = XElement.Load(Path.Combine(modFolder, "About", "About.xml"));
            var content = new ModContentPack { PackageId = (string)about.Element("packageId") };
            using (Stream core = typeof(Def).Assembly.GetManifestResourceStream("CoreDefs.xml")) LoadDefs(XElement.Load(core));
            foreach (string file in Directory.GetFiles(Path.Combine(modFolder, "Defs"), "*.xml", SearchOption.AllDirectories)) LoadDefs(XElement.Load(file));
            foreach (Type t in types.Where(t => t.IsDefined(typeof(DefOfAttribute))))
                foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.Static))
                    f.SetValue(null, defs.FirstOrDefault(d => d.defName == f.Name && f.FieldType.IsInstanceOfType(d)) ?? throw new Exception($"{t.Name}.{f.Name}: no {f.FieldType.Name} of that name"));
            foreach (Type t in types.Where(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract)) runningMods.Add((Mod)Activator.CreateInstance(t, content));
            foreach (Type t in types.Where(t => t.IsDefined(typeof(StaticConstructorOnStartupAttribute)))) RuntimeHelpers.RunClassConstructor(t.TypeHandle);
        }

        static void LoadDefs(XElement root)
        {
            foreach (XElement e in root.Elements()) defs.Add((Def)ParseHelper.FromXml(e, FindType(e.Name.LocalName)));
        }

        public static Type FindType(string name) => types.FirstOrDefault(t => t.FullName == name || t.Name == name) ?? throw new Exception("No type named " + name);
    }

    public static class ParseHelper
    {
        public static object FromString(string s, Type type) =>
            type == typeof(string) ? s : type == typeof(Type) ? LoadedModManager.FindType(s) : type.IsEnum ? Enum.Parse(type, s) : Convert.ChangeType(s, type, CultureInfo.InvariantCulture);

        // An element maps to an object whose fields are its child elements, <li> items to a list, and Class="..." picks the type.
        public static object FromXml(XElement e, Type type)
        {
            if (e.Attribute("Class") is XAttribute c) type = LoadedModManager.FindType(c.Value);
            if (type == typeof(string) || type == typeof(Type) || type.IsValueType) return FromString(e.Value, type);
            object obj = Activator.CreateInstance(type);
            if (obj is IList list)
            {
                foreach (XElement li in e.Elements("li")) list.Add(FromXml(li, type.GetGenericArguments()[0]));
                return list;
            }
            foreach (XElement child in e.Elements())
            {
                FieldInfo field = type.GetField(child.Name.LocalName) ?? throw new Exception($"{type.Name} has no field {child.Name}");
                field.SetValue(obj, FromXml(child, field.FieldType));
            }
            return obj;
        }
    }

    public abstract class Mod
    {
        ModSettings modSettings;
        public ModContentPack Content { get; }
        public Mod(ModContentPack content) { Content = content; }
        string SettingsPath => Path.Combine(LoadedModManager.ConfigFolderPath, $"Mod_{Content.PackageId}_{modSettings.GetType().Name}.xml");

        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = new T();
                if (File.Exists(SettingsPath)) Scribe.Load(SettingsPath, modSettings.ExposeData);
            }
            return (T)modSettings;
        }

        public void WriteSettings() => Scribe.Save(SettingsPath, "SettingsBlock", modSettings.ExposeData);
        public virtual void DoSettingsWindowContents(Rect inRect) { }
        public virtual string SettingsCategory() => "";
    }

    public abstract class ModSettings { public virtual void ExposeData() { } }

    public enum LookMode { Value }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars }

    // Saves values to an XML file and loads them back, through each object's ExposeData.
    public static class Scribe
    {
        public static LoadSaveMode mode;
        internal static XElement curNode;

        public static void Save(string path, string rootName, Action exposeData)
        {
            curNode = new XElement(rootName);
            Expose(LoadSaveMode.Saving, exposeData);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            curNode.Save(path);
        }

        public static void Load(string path, Action exposeData)
        {
            curNode = XElement.Load(path);
            Expose(LoadSaveMode.LoadingVars, exposeData);
        }

        static void Expose(LoadSaveMode newMode, Action exposeData)
        {
            mode = newMode;
            try { exposeData(); }
            finally { mode = LoadSaveMode.Inactive; }
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            // Writes every value, while the game skips a value equal to defaultValue unless a save
            // is forced.
            if (Scribe.mode == LoadSaveMode.Saving) Scribe.curNode.Add(new XElement(label, value));
            else if (Scribe.mode == LoadSaveMode.LoadingVars) value = Scribe.curNode.Element(label) is XElement e ? (T)ParseHelper.FromString(e.Value, typeof(T)) : defaultValue;
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyLookMode, LookMode valueLookMode)
        {
            if (Scribe.mode == LoadSaveMode.Saving) Scribe.curNode.Add(new XElement(label, dict.Select(p => new XElement("li", new XElement("key", p.Key), new XElement("value", p.Value)))));
            else if (Scribe.mode == LoadSaveMode.LoadingVars && Scribe.curNode.Element(label) is XElement e)
                dict = e.Elements("li").ToDictionary(li => (K)ParseHelper.FromString((string)li.Element("key"), typeof(K)), li => (V)ParseHelper.FromString((string)li.Element("value"), typeof(V)));
        }
    }

    public static class Log
    {
        /// <summary>
        /// Writes to the console rather than to the game's log.
        /// </summary>
        public static void Error(string text) => Console.WriteLine("[Error] " + text);
    }

    public static class Rand
    {
        static Random random = new Random();
        public static int Seed { set => random = new Random(value); }
        public static float Value => random.NextSingle();
        public static int Range(int min, int max) => random.Next(min, max);
    }

    public class MessageTypeDef : Def { }

    public static class Messages
    {
        /// <summary>
        /// Prints to the console instead of showing the game's on-screen message; lookTarget is
        /// ignored.
        /// </summary>
        public static void Message(string text, Pawn lookTarget, MessageTypeDef def) => Console.WriteLine($"[{def.defName}] {text}");
    }

    public static class MoteMaker
    {
        /// <summary>
        /// Prints the text instead of drawing a floating mote; loc, map and the fadeout time are
        /// ignored.
        /// </summary>
        public static void ThrowText(Vector3 loc, Map map, string text, float timeBeforeStartFadeout) => Console.WriteLine($"[Mote] {text}");
    }

    // Records what a window draws, row by row, and takes the host's clicks and slider moves at a position.
    public static class Widgets
    {
        public static readonly List<(Rect rect, string text)> screen = new List<(Rect, string)>();
        public static Vector2? clickAt;
        public static (Vector2 at, float value)? slideAt;

        public static void Label(Rect rect, string label) => screen.Add((rect, label));

        /// <summary>
        /// A click comes from clickAt, set by the caller, and not from a mouse event as in the
        /// game; it is cleared once used.
        /// </summary>
        public static bool ButtonText(Rect rect, string label)
        {
            screen.Add((rect, $"[{label}]"));
            if (clickAt is not Vector2 p || !rect.Contains(p)) return false;
            clickAt = null;
            return true;
        }

        /// <summary>
        /// Likewise, the new value comes from slideAt, clamped to the slider's range, while the
        /// game reads the mouse drag.
        /// </summary>
        public static float HorizontalSlider(Rect rect, float value, float leftValue, float rightValue, bool middleAlignment, string label)
        {
            screen.Add((rect, $"<{label}>"));
            if (slideAt is not { } slide || !rect.Contains(slide.at)) return value;
            slideAt = null;
            return Math.Clamp(slide.value, leftValue, rightValue);
        }

        /// <summary>
        /// Draws and scrolls nothing, unlike the game's scroll view; scrollPosition is left
        /// unchanged.
        /// </summary>
        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect) { }
        public static void EndScrollView() { }
    }

    public class Listing_Standard
    {
        Rect rect;
        float curY;
        public void Begin(Rect rect) { this.rect = rect; curY = rect.y; }
        public void End() { }
        public Rect GetRect(float height) { var r = new Rect(rect.x, curY, rect.width, height); curY += height + 2f; return r; }
        public void Label(string label) => Widgets.Label(GetRect(24f), label);
        public void GapLine() => Widgets.Label(GetRect(12f), "----");
    }
}
