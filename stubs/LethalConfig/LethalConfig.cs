// Stand-in for LethalConfig: its config items and options, and a plugin that records and logs each item a mod adds to the menu.
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;

namespace LethalConfig
{
    [BepInPlugin("ainavt.lc.lethalconfig", "LethalConfig", "1.4.6")]
    public class LethalConfigPlugin : BaseUnityPlugin
    {
        // Stand-in: what a mod gave the menu.
        public class Given
        {
            public string Kind, Section, Key, Range, Description;
            public bool RequiresRestart;
        }
        public static readonly List<Given> Items = new();
        // Stand-in: the settings a mod said not to generate an entry for.
        public static readonly List<ConfigEntryBase> Skipped = new();
        public static string ModDescription;
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            Items.Clear();
            Skipped.Clear();
            ModDescription = null;
        }
    }

    public static class LethalConfigManager
    {
        /// <summary>
        /// SetModDescription only stores and logs the text in this stub, while LethalConfig shows
        /// it with the mod in its menu.
        /// </summary>
        public static void SetModDescription(string description)
        {
            LethalConfigPlugin.ModDescription = description;
            LethalConfigPlugin.Log?.LogInfo("Mod description: " + description);
        }

        /// <summary>
        /// AddConfigItem shows nothing in this stub: it records the item's kind, section, key,
        /// range, restart flag and description in Items and logs them, where LethalConfig adds the
        /// item to its in-game menu.
        /// </summary>
        public static void AddConfigItem(BaseConfigItem configItem)
        {
            var e = configItem.Entry;
            var g = new LethalConfigPlugin.Given
            {
                Kind = configItem.GetType().Name.Split('`')[0].Replace("ConfigItem", ""),
                Section = e.Definition.Section, Key = e.Definition.Key, Range = configItem.Options.Range,
                RequiresRestart = configItem.Options.RequiresRestart, Description = e.Description.Description,
            };
            LethalConfigPlugin.Items.Add(g);
            LethalConfigPlugin.Log?.LogInfo($"{g.Kind} {g.Section}/{g.Key}{(g.Range != null ? " [" + g.Range + "]" : "")}"
                + $"{(g.RequiresRestart ? " (requires restart)" : "")}: {g.Description}");
        }

        /// <summary>
        /// SkipAutoGenFor only records the entry in Skipped, because this stub generates no menu
        /// entries of its own.
        /// </summary>
        public static void SkipAutoGenFor(ConfigEntryBase configEntry) => LethalConfigPlugin.Skipped.Add(configEntry);
    }
}

namespace LethalConfig.ConfigItems
{
    public abstract class BaseConfigItem
    {
        internal readonly ConfigEntryBase Entry;
        internal readonly BaseOptions Options;
        protected BaseConfigItem(ConfigEntryBase entry, BaseOptions options)
        {
            Entry = entry; Options = options ?? new BoolCheckBoxOptions();
        }
    }

    public class BoolCheckBoxConfigItem(ConfigEntry<bool> configEntry, BoolCheckBoxOptions options) : BaseConfigItem(configEntry, options);
    public class IntSliderConfigItem(ConfigEntry<int> configEntry, IntSliderOptions options) : BaseConfigItem(configEntry, options);
    public class IntInputFieldConfigItem(ConfigEntry<int> configEntry, IntInputFieldOptions options) : BaseConfigItem(configEntry, options);
    public class FloatSliderConfigItem(ConfigEntry<float> configEntry, FloatSliderOptions options) : BaseConfigItem(configEntry, options);
    public class FloatInputFieldConfigItem(ConfigEntry<float> configEntry, FloatInputFieldOptions options) : BaseConfigItem(configEntry, options);
    public class TextInputFieldConfigItem(ConfigEntry<string> configEntry, TextInputFieldOptions options) : BaseConfigItem(configEntry, options);
    public class TextDropDownConfigItem(ConfigEntry<string> configEntry, TextDropDownOptions options) : BaseConfigItem(configEntry, options);
    public class EnumDropDownConfigItem<T>(ConfigEntry<T> configEntry, EnumDropDownOptions options) : BaseConfigItem(configEntry, options) where T : Enum;
}

namespace LethalConfig.ConfigItems.Options
{
    public abstract class BaseOptions
    {
        public bool RequiresRestart { get; set; } = true;
        internal virtual string Range => null;
    }

    public abstract class BaseRangeOptions<T> : BaseOptions where T : IConvertible
    {
        public T Min { get; set; }
        public T Max { get; set; }
        internal override string Range => Equals(Min, default(T)) && Equals(Max, default(T)) ? null : Min.ToString(CultureInfo.InvariantCulture) + " to " + Max.ToString(CultureInfo.InvariantCulture);
    }

    public class BoolCheckBoxOptions : BaseOptions { }
    public class IntSliderOptions : BaseRangeOptions<int> { }
    public class IntInputFieldOptions : BaseRangeOptions<int> { }
    public class FloatSliderOptions : BaseRangeOptions<float> { }
    public class FloatInputFieldOptions : BaseRangeOptions<float> { }
    public class TextInputFieldOptions : BaseOptions { }
    public class EnumDropDownOptions : BaseOptions { }

    public class TextDropDownOptions(params string[] values) : BaseOptions
    {
        internal override string Range => string.Join(", ", values);
    }
}
