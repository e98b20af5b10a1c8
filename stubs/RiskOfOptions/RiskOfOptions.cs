// Stand-in for Risk of Options: the settings page keeps the mod's description, icon and options in
// order, so that a host can print it; each option holds its setting and its config.
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        public static string description;
        public static Sprite icon;
        public static readonly List<BaseOption> options = new List<BaseOption>();

        public static void SetModDescription(string description) => ModSettingsManager.description = description;
        public static void SetModIcon(Sprite icon) => ModSettingsManager.icon = icon;
        /// <summary>
        /// This stub only keeps the option in a list; Risk of Options builds a control for it on
        /// the mod's settings page.
        /// </summary>
        public static void AddOption(BaseOption option) => options.Add(option);
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class BaseOptionConfig
    {
        public delegate bool IsDisabledDelegate();

        // Greys the option out while it returns true.
        public IsDisabledDelegate checkIfDisabled;
    }

    public class CheckBoxConfig : BaseOptionConfig { }

    public class StepSliderConfig : BaseOptionConfig
    {
        public float min;
        public float max;
        public float increment;
        public string FormatString = "{0}";
    }

    public class IntSliderConfig : BaseOptionConfig
    {
        public int min;
        public int max;
    }

    public class KeyBindConfig : BaseOptionConfig { }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        public ConfigEntryBase configEntry;
        public BaseOptionConfig config;

        protected BaseOption(ConfigEntryBase configEntry, BaseOptionConfig config)
        {
            this.configEntry = configEntry;
            this.config = config;
        }
    }

    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry) : base(configEntry, new CheckBoxConfig()) { }
    }

    public class StepSliderOption : BaseOption
    {
        public StepSliderOption(ConfigEntry<float> configEntry, StepSliderConfig config) : base(configEntry, config) { }
    }

    public class IntSliderOption : BaseOption
    {
        public IntSliderOption(ConfigEntry<int> configEntry, IntSliderConfig config) : base(configEntry, config) { }
    }

    public class KeyBindOption : BaseOption
    {
        public KeyBindOption(ConfigEntry<KeyboardShortcut> configEntry, KeyBindConfig config) : base(configEntry, config) { }
    }
}
