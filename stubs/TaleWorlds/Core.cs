// Stand-in for the game Mount & Blade II: Bannerlord: the engine-side pieces (TaleWorlds.Library, Localization, Core,
// Engine, MountAndBlade and SaveSystem) that the mod uses, and the game's module loader that starts it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using TaleWorlds.SaveSystem;

namespace TaleWorlds.Library
{
    public readonly record struct Vec2(float X, float Y)
    {
        public float DistanceSquared(Vec2 v) => (X - v.X) * (X - v.X) + (Y - v.Y) * (Y - v.Y);
    }

    public readonly record struct Color(uint Value)
    {
        public static Color FromUint(uint color) => new Color(color);
    }

    public static class MathF
    {
        public static int Min(int a, int b) => Math.Min(a, b);
    }

    public class MBList<T> : List<T>
    {
        public MBList() { }

        public MBList(IEnumerable<T> collection) : base(collection) { }
    }

    public record InformationMessage(string Information, Color Color);

    public static class InformationManager
    {
        /// <summary>
        /// Only the text reaches the console and the color is ignored, whereas the game shows the
        /// message in its log in that color.
        /// </summary>
        public static void DisplayMessage(InformationMessage message) => Console.WriteLine(message.Information);
    }
}

namespace TaleWorlds.Localization
{
    public class TextObject
    {
        private readonly string _text;

        public TextObject(string text = "")
        {
            _text = text;
        }

        /// <summary>
        /// Only the leading {=id} tag is removed, whereas the game also looks up the translation
        /// for that id and fills in {VARIABLE} placeholders.
        /// </summary>
        public override string ToString() => Regex.Replace(_text, "^{=[^}]*}", "");
    }

    public static class MBTextManager
    {
        /// <summary>
        /// This does nothing in this stub, whereas the game stores the value so that later texts
        /// can fill in that variable.
        /// </summary>
        public static void SetTextVariable(string variableName, int content) { }
    }
}

namespace TaleWorlds.Core
{
    public abstract class GameType { }

    public interface IGameStarter { }

    public class Game
    {
        public GameType GameType { get; set; }
    }

    public static class MBRandom
    {
        private static readonly Random Random = new Random();

        public static float RandomFloat => Random.NextSingle();

        public static T ChooseWeighted<T>(IReadOnlyList<(T, float)> weightList)
        {
            float pick = RandomFloat * weightList.Sum(w => w.Item2);
            return weightList.FirstOrDefault(w => w.Item2 > 0 && (pick -= w.Item2) < 0, weightList.Last(w => w.Item2 > 0)).Item1;
        }
    }

    public static class MBInformationManager
    {
        public static void AddQuickInformation(Localization.TextObject message) => Console.WriteLine(message);
    }
}

namespace TaleWorlds.Core.Extensions
{
    public static class Extensions
    {
        public static T GetRandomElement<T>(this IReadOnlyList<T> list) => list[(int)(MBRandom.RandomFloat * list.Count)];
    }
}

namespace TaleWorlds.Engine
{
    public static class Utilities
    {
        public static string[] GetModulesNames() => MountAndBlade.Module.Names.ToArray();
    }
}

namespace TaleWorlds.MountAndBlade
{
    public abstract class MBSubModuleBase
    {
        protected internal virtual void OnBeforeInitialModuleScreenSetAsRoot() { }

        protected internal virtual void OnGameStart(Game game, IGameStarter gameStarterObject) { }
    }

    // The game's module loader (host side): reads a SubModule.xml, loads the DLL it names beside it and starts its submodule.
    public static class Module
    {
        static Module() => SaveableTypeDefiner.DefineTypes(typeof(Module).Assembly);

        public static List<MBSubModuleBase> SubModules { get; } = new List<MBSubModuleBase>();

        internal static List<string> Names { get; } = new List<string>();

        public static void Load(string subModuleXmlPath)
        {
            XElement module = XElement.Load(subModuleXmlPath);
            Names.Add(module.Element("Id").Attribute("value").Value);
            foreach (XElement subModuleElement in module.Element("SubModules").Elements("SubModule"))
            {
                Assembly assembly = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(subModuleXmlPath)), subModuleElement.Element("DLLName").Attribute("value").Value));
                SaveableTypeDefiner.DefineTypes(assembly);
                MBSubModuleBase subModule = (MBSubModuleBase)Activator.CreateInstance(assembly.GetType(subModuleElement.Element("SubModuleClassType").Attribute("value").Value));
                SubModules.Add(subModule);
                subModule.OnBeforeInitialModuleScreenSetAsRoot();
            }
        }
    }
}

namespace TaleWorlds.SaveSystem
{
    public interface IObjectResolver { }

    public abstract class SaveableTypeDefiner
    {
        private readonly int _saveBaseId;

        protected SaveableTypeDefiner(int saveBaseId)
        {
            _saveBaseId = saveBaseId;
        }

        internal static Dictionary<Type, int> DefinedTypes { get; } = new Dictionary<Type, int>();

        protected virtual void DefineClassTypes() { }

        protected virtual void DefineContainerDefinitions() { }

        protected void AddClassDefinition(Type type, int saveId, IObjectResolver resolver = null) => DefinedTypes[type] = _saveBaseId + saveId;

        protected void ConstructContainerDefinition(Type type) => DefinedTypes[type] = _saveBaseId;

        // The game runs every definer of each loaded assembly.
        internal static void DefineTypes(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(SaveableTypeDefiner))))
            {
                SaveableTypeDefiner definer = (SaveableTypeDefiner)Activator.CreateInstance(type, true);
                definer.DefineClassTypes();
                definer.DefineContainerDefinitions();
            }
        }
    }

    // The game's own definer: the containers the campaign already saves.
    internal class CampaignSaveDefiner : SaveableTypeDefiner
    {
        public CampaignSaveDefiner() : base(0) { }

        protected override void DefineContainerDefinitions() => ConstructContainerDefinition(typeof(Dictionary<Settlement, float>));
    }
}
