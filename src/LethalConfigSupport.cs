/*
 * Adds this mod's BepInEx config entries to LethalConfig's menu, but only when that plugin is
 * loaded. TryRegister checks Present and then calls Register inside a try/catch, so any failure
 * becomes a warning. Register sets the mod description once, then has Make turn each entry not yet
 * added into a matching widget. An entry is marked as needing a restart unless its key is named in
 * live.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;

namespace PegasusMod;

/// <summary>Optional. LethalConfig only</summary>
internal static class LethalConfigSupport
{
    internal const string Guid = "ainavt.lc.lethalconfig";
    private static bool described;
    /// <summary>
    /// Kept across calls, so repeated registrations skip definitions already added.
    /// </summary>
    private static readonly HashSet<ConfigDefinition> shown = new HashSet<ConfigDefinition>();

    internal static bool Present => Chainloader.PluginInfos.ContainsKey(Guid);

    /// <summary>
    /// live holds "Section/Key" strings for entries that take effect without a restart.
    /// </summary>
    internal static void TryRegister(ConfigFile file, string description, ManualLogSource log, params string[] live)
    {
        if (!Present)
        {
            return;
        }
        try
        {
            Register(file, description, new HashSet<string>(live));
        }
        catch (Exception e)
        {
            log?.LogWarning("Couldn't add the settings to LethalConfig: " + e.Message);
        }
    }

    /// <summary>
    /// NoInlining keeps LethalConfig types out of TryRegister, so they are resolved only after
    /// Present has returned true.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Register(ConfigFile file, string description, HashSet<string> live)
    {
        if (!described && !string.IsNullOrEmpty(description))
        {
            // once
            LethalConfigManager.SetModDescription(description);
            described = true;
        }
        // Copied with ToList before the loop, so the file's entries are read as a snapshot.
        foreach (ConfigEntryBase entry in file.Select(kv => kv.Value).ToList())
        {
            if (!shown.Add(entry.Definition))
            {
                continue;
            }
            // An entry with section "A" and key "B" counts as live only if "A/B" was passed in.
            bool restart = !live.Contains(entry.Definition.Section + "/" + entry.Definition.Key);
            BaseConfigItem item = Make(entry, restart);
            if (item != null)
            {
                LethalConfigManager.AddConfigItem(item);
                // Stops LethalConfig from also generating its own item for the same entry.
                LethalConfigManager.SkipAutoGenFor(entry);
            }
        }
    }

    // only the types this mod uses
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static BaseConfigItem Make(ConfigEntryBase entry, bool restart)
    {
        AcceptableValueBase limits = entry.Description?.AcceptableValues;
        switch (entry)
        {
            case ConfigEntry<bool> b:
                return new BoolCheckBoxConfigItem(b, new BoolCheckBoxOptions { RequiresRestart = restart });
            // Order matters here. An int or float with a range becomes a slider bounded by that
            // range; otherwise it becomes an input field. A string with a value list becomes a
            // dropdown.
            case ConfigEntry<int> i when limits is AcceptableValueRange<int> ir:
                return new IntSliderConfigItem(i, new IntSliderOptions { RequiresRestart = restart, Min = ir.MinValue, Max = ir.MaxValue });
            case ConfigEntry<int> i:
                return new IntInputFieldConfigItem(i, new IntInputFieldOptions { RequiresRestart = restart });
            case ConfigEntry<float> f when limits is AcceptableValueRange<float> fr:
                return new FloatSliderConfigItem(f, new FloatSliderOptions { RequiresRestart = restart, Min = fr.MinValue, Max = fr.MaxValue });
            case ConfigEntry<float> f:
                return new FloatInputFieldConfigItem(f, new FloatInputFieldOptions { RequiresRestart = restart });
            case ConfigEntry<string> s when limits is AcceptableValueList<string> sl:
                return new TextDropDownConfigItem(s, new TextDropDownOptions(sl.AcceptableValues) { RequiresRestart = restart });
            case ConfigEntry<string> s:
                return new TextInputFieldConfigItem(s, new TextInputFieldOptions { RequiresRestart = restart });
        }
        Type type = entry.SettingType;
        if (type.IsEnum)
        {
            // Enums are built by reflection, because the enum type is only known at runtime.
            Type generic = typeof(EnumDropDownConfigItem<>).MakeGenericType(type);
            object options = new EnumDropDownOptions { RequiresRestart = restart };
            return (BaseConfigItem)Activator.CreateInstance(generic, entry, options);
        }
        // Other types get null, so Register adds nothing for them. They are still recorded in
        // shown.
        return null;
    }
}
