// Stand-in for the RiskOfOptions mod library (RiskOfOptions, .Options, .OptionConfigs): the options page kept in memory.
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    public sealed class ModPage
    {
        internal ModPage(string guid, string name) { Guid = guid; Name = name; }
        public string Guid { get; }
        public string Name { get; }
        public string Description { get; internal set; }
        public Sprite Icon { get; internal set; }
        public List<BaseOption> Options { get; } = new List<BaseOption>();
    }

    public static class ModSettingsManager
    {
        public static Dictionary<string, ModPage> Pages { get; } = new Dictionary<string, ModPage>(); // host: pages by mod GUID
        static ModSettingsManager() { StandInLoop.Resetting += () => Pages.Clear(); }

        static ModPage Page(string guid, string name)
        {
            if (!Pages.TryGetValue(guid, out var page)) Pages[guid] = page = new ModPage(guid, name);
            return page;
        }
        public static void SetModDescription(string description, string modGuid, string modName) => Page(modGuid, modName).Description = description;
        public static void SetModIcon(Sprite iconSprite, string modGuid, string modName) => Page(modGuid, modName).Icon = iconSprite;
        /// <summary>
        /// Only records the option on the page and builds no settings screen, unlike RiskOfOptions,
        /// which shows each added option in the game's mod settings menu.
        /// </summary>
        public static void AddOption(BaseOption option, string modGuid, string modName) => Page(modGuid, modName).Options.Add(option);
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class BaseOptionConfig { public bool restartRequired; }
    public class CheckBoxConfig : BaseOptionConfig { }
    public class IntSliderConfig : BaseOptionConfig { public int min = 0, max = 100; }
    public class SliderConfig : BaseOptionConfig { public float min = 0, max = 100; public string FormatString { get; set; } = "{0:0.00}"; }
}

namespace RiskOfOptions.Options
{
    // Each option shows its entry: the page reads and changes the setting through it.
    public abstract class BaseOption
    {
        protected BaseOption(ConfigEntryBase entry, BaseOptionConfig config) { Entry = entry; Config = config; }
        public ConfigEntryBase Entry { get; }
        public BaseOptionConfig Config { get; }
    }

    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry) : this(configEntry, new CheckBoxConfig()) { }
        public CheckBoxOption(ConfigEntry<bool> configEntry, CheckBoxConfig config) : base(configEntry, config) { }
    }

    public class IntSliderOption : BaseOption
    {
        public IntSliderOption(ConfigEntry<int> configEntry, IntSliderConfig config) : base(configEntry, config) { }
    }

    public class SliderOption : BaseOption
    {
        public SliderOption(ConfigEntry<float> configEntry, SliderConfig config) : base(configEntry, config) { }
    }

    public class KeyBindOption : BaseOption
    {
        public KeyBindOption(ConfigEntry<KeyboardShortcut> configEntry) : base(configEntry, new BaseOptionConfig()) { }
    }
}
