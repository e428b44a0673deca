// Stand-in for the options-menu mod (RiskOfOptions): it keeps, for each mod, its description and
// the options added to it in order, where the menu reads them.
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;

namespace RiskOfOptions
{
    public sealed class ModOptions
    {
        public string Name { get; internal set; }
        public string Description { get; internal set; }
        public List<BaseOption> Options { get; } = new();
    }

    public static class ModSettingsManager
    {
        // Each mod's description and options, by its GUID.
        public static Dictionary<string, ModOptions> Mods { get; } = new();

        static ModOptions For(string modGuid, string modName)
        {
            if (!Mods.TryGetValue(modGuid, out var mod)) Mods[modGuid] = mod = new ModOptions();
            mod.Name = modName;
            return mod;
        }

        public static void SetModDescription(string description, string modGuid, string modName) => For(modGuid, modName).Description = description;

        public static void AddOption(BaseOption option, string modGuid, string modName) => For(modGuid, modName).Options.Add(option);
    }
}

namespace RiskOfOptions.OptionConfigs
{
    /// <summary>
    /// Only the name field is kept here; the real RiskOfOptions option config also carries other
    /// settings, such as a description and a category.
    /// </summary>
    public class BaseOptionConfig
    {
        public string name = "";
    }

    public sealed class CheckBoxConfig : BaseOptionConfig { }

    public sealed class StepSliderConfig : BaseOptionConfig
    {
        public float min, max, increment = 1f;
        public string FormatString = "{0}";
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        protected BaseOption(ConfigEntryBase entry, BaseOptionConfig config)
        {
            Entry = entry;
            Config = config;
        }

        public ConfigEntryBase Entry { get; }
        public BaseOptionConfig Config { get; }
    }

    public sealed class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry, CheckBoxConfig config) : base(configEntry, config) { }
    }

    public sealed class StepSliderOption : BaseOption
    {
        public StepSliderOption(ConfigEntry<float> configEntry, StepSliderConfig config) : base(configEntry, config) { }
    }
}
