// Stand-in for the settings mod RiskOfOptions (RiskOfOptions, RiskOfOptions.Options,
// RiskOfOptions.OptionConfigs): the manager keeps the options so the host can list them, flip a
// checkbox and press a button. No menu is drawn.
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine.Events;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        public static readonly List<BaseOption> options = new List<BaseOption>();
        public static void AddOption(BaseOption option) => options.Add(option);
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption { }

    // Flipping it sets the entry's Value. The menu shows the config's name.
    public class CheckBoxOption : BaseOption
    {
        public readonly ConfigEntry<bool> entry;
        public readonly string name;

        public CheckBoxOption(ConfigEntry<bool> configEntry, CheckBoxConfig config)
        {
            entry = configEntry;
            name = config.name;
        }
    }

    public class GenericButtonOption : BaseOption
    {
        public readonly string name, category, description, buttonText;
        public readonly UnityAction onButtonPressed;

        public GenericButtonOption(string name, string category, string description, string buttonText, UnityAction onButtonPressed)
        {
            this.name = name;
            this.category = category;
            this.description = description;
            this.buttonText = buttonText;
            this.onButtonPressed = onButtonPressed;
        }
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class CheckBoxConfig
    {
        public string name = "";
    }
}
