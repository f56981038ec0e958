// Replacement for MCM v5 (Mod Configuration Menu): global settings read from their json file, the attributes that describe
// them, and dropdowns. The file is Configs/ModSettings/Global/<FolderName>/<Id>.json below the working folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace MCM.Abstractions.Base.Global
{
    public abstract class GlobalSettings<T> where T : GlobalSettings<T>, new()
    {
        private static readonly T Defaults = new T();

        private static T _instance;

        private static string _fileText;

        public abstract string Id { get; }

        public abstract string DisplayName { get; }

        public virtual string FolderName => "";

        public virtual string FormatType => "json";

        // One settings object per type, read anew when its file changes: the file's values over the defaults.
        public static T Instance
        {
            get
            {
                string path = Path.Combine("Configs", "ModSettings", "Global", Defaults.FolderName, Defaults.Id + "." + Defaults.FormatType);
                string fileText = File.Exists(path) ? File.ReadAllText(path) : null;
                if (_instance == null || fileText != _fileText)
                {
                    _instance = Read(fileText);
                    _fileText = fileText;
                }
                return _instance;
            }
        }

        private static T Read(string fileText)
        {
            T settings = new T();
            if (fileText == null) return settings;
            foreach (JsonProperty value in JsonDocument.Parse(fileText).RootElement.EnumerateObject())
            {
                PropertyInfo property = typeof(T).GetProperty(value.Name);
                if (property.CanWrite) property.SetValue(settings, value.Value.Deserialize(property.PropertyType));
                else property.PropertyType.GetProperty("SelectedIndex").SetValue(property.GetValue(settings), value.Value.GetInt32());
            }
            return settings;
        }
    }

    public abstract class AttributeGlobalSettings<T> : GlobalSettings<T> where T : GlobalSettings<T>, new() { }
}

namespace MCM.Abstractions.Attributes
{
    public abstract class BaseSettingPropertyAttribute : Attribute
    {
        public int Order { get; set; }

        public bool RequireRestart { get; set; }

        public string HintText { get; set; }
    }

    public sealed class SettingPropertyGroupAttribute : Attribute
    {
        /// <summary>
        /// groupName is dropped in this stub, whereas MCM keeps it as GroupName, which places the
        /// setting under that group.
        /// </summary>
        public SettingPropertyGroupAttribute(string groupName) { }

        public int GroupOrder { get; set; }
    }
}

namespace MCM.Abstractions.Attributes.v2
{
    public sealed class SettingPropertyBoolAttribute : BaseSettingPropertyAttribute
    {
        public SettingPropertyBoolAttribute(string displayName) { }

        public bool IsToggle { get; set; }
    }

    public sealed class SettingPropertyIntegerAttribute : BaseSettingPropertyAttribute
    {
        /// <summary>
        /// All four arguments are dropped here, whereas MCM keeps the display name, range and
        /// format, and its slider keeps to MinValue and MaxValue.
        /// </summary>
        public SettingPropertyIntegerAttribute(string displayName, int minValue, int maxValue, string valueFormat) { }
    }

    public sealed class SettingPropertyDropdownAttribute : BaseSettingPropertyAttribute
    {
        public SettingPropertyDropdownAttribute(string displayName) { }
    }
}

namespace MCM.Common
{
    public class Dropdown<T> : List<T>
    {
        public Dropdown(IEnumerable<T> values, int selectedIndex) : base(values)
        {
            SelectedIndex = selectedIndex;
        }

        public int SelectedIndex { get; set; }
    }
}
