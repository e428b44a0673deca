/*
 * Registers config entries as in-game settings for the optional RiskOfOptions mod. AddOptions is
 * meant to run only after IsInstalled returns true. It sets the mod's description, then turns each
 * boolean entry into a checkbox and each float entry that has a value range into a step slider,
 * skipping all others.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;

namespace EclipseAllMaps {
    // RiskOfOptions is only a soft dependency, so its API is only touched when it is installed.
    internal static class RiskOfOptionsCompat {
        internal const string PluginGuid = "com.rune580.riskofoptions";

        /// <summary>
        /// True when the BepInEx chainloader has loaded a plugin with this GUID.
        /// </summary>
        internal static bool IsInstalled => Chainloader.PluginInfos.ContainsKey(PluginGuid);

        // Kept out of line, so that the RiskOfOptions types are only loaded when this is called.
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        internal static void AddOptions(IEnumerable<(ConfigEntryBase entry, string label)> options) {
            ModSettingsManager.SetModDescription(
                "Adds every map to the normal Eclipse stage rotation.",
                EclipseAllMapsPlugin.PluginGuid, EclipseAllMapsPlugin.PluginName);
            foreach (var (entry, label) in options) {
                BaseOption option;
                if (entry is ConfigEntry<bool> boolEntry) {
                    option = new CheckBoxOption(boolEntry, new CheckBoxConfig { name = label });
                } else if (entry is ConfigEntry<float> floatEntry &&
                           entry.Description.AcceptableValues is AcceptableValueRange<float> range) {
                    // The slider's bounds come from the entry's acceptable range, and it moves in
                    // steps of 0.1 shown with one decimal, so 1.5 displays as "1.5x".
                    option = new StepSliderOption(floatEntry, new StepSliderConfig {
                        name = label, min = range.MinValue, max = range.MaxValue, increment = 0.1f,
                        FormatString = "{0:0.0}x"
                    });
                } else {
                    // Float entries without a range, and entries of any other type, get no option.
                    continue;
                }
                ModSettingsManager.AddOption(option, EclipseAllMapsPlugin.PluginGuid, EclipseAllMapsPlugin.PluginName);
            }
        }
    }
}
