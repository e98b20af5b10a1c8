/*
 * Registers the mod's settings with Risk of Options: a description, an icon loaded from icon.png
 * next to the plugin file when that file exists and decodes, and then one option per config entry,
 * in the order Register adds them. Float entries become step sliders through AddSlider, int
 * entries become int sliders, key entries become key binds and booleans become checkboxes. Many
 * options take a disabled check, a lambda that reads another setting's current value each time it
 * is called, so toggling that setting changes which options are greyed out. Quality options are
 * added only when SpurReworkPlugin.QualityLoaded is true, in two separate blocks.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace SpurRework
{
    /// <summary>
    /// The Risk of Options bridge. Its IL is lazy but not free: the JIT validates this method when it
    /// is first called, so the assembly reference has to resolve - only call it when Risk of Options
    /// is loaded.
    /// </summary>
    internal static class RiskOfOptionsCompat
    {
        /// <summary>
        /// NoInlining keeps this body from being inlined into a caller, so the Risk of Options
        /// types are resolved only when Register itself runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Register(string pluginLocation)
        {
            ModSettingsManager.SetModDescription(
                "Reworks Faraday Spur: lower speed and jump bonuses that stack, and the blast fires from " +
                "pressing Interact while holding Jump.");
            // LoadIcon returns null when the file is missing or fails to decode; Unity's bool
            // conversion treats null as false, so the mod then simply gets no icon.
            Sprite icon = LoadIcon(pluginLocation);
            if (icon) { ModSettingsManager.SetModIcon(icon); }

            // Each range bounds only the slider, and the format is a composite format string: a
            // value of 35 under "{0:0}%" shows as "35%", and 1.5 under "{0:0.00}x" shows as
            // "1.50x".
            AddSlider(SpurReworkPlugin.MoveSpeedBase, 0f, 200f, 5f, "{0:0}%");
            AddSlider(SpurReworkPlugin.MoveSpeedPerStack, 0f, 100f, 5f, "{0:0}%");
            AddSlider(SpurReworkPlugin.JumpBase, 0f, 200f, 5f, "{0:0}%");
            AddSlider(SpurReworkPlugin.JumpPerStack, 0f, 100f, 5f, "{0:0}%");
            AddSlider(SpurReworkPlugin.ChargeSpeed, 0.25f, 3f, 0.05f, "{0:0.00}x");
            AddSlider(SpurReworkPlugin.LaunchMultiplier, 0f, 3f, 0.05f, "{0:0.00}x");
            ModSettingsManager.AddOption(new CheckBoxOption(SpurReworkPlugin.UsableInAir));
            AddSlider(SpurReworkPlugin.GroundBuffer, 0f, 1f, 0.05f, "{0:0.00}s");
            AddSlider(SpurReworkPlugin.FallDamageReduction, 0f, 100f, 5f, "{0:0}%");
            ModSettingsManager.AddOption(new CheckBoxOption(SpurReworkPlugin.BlockWhenInteractableInView));
            // This checkbox controls whether both key binds below are enabled, through the check
            // that AddKeyBind attaches.
            ModSettingsManager.AddOption(new CheckBoxOption(SpurReworkPlugin.UseCustomKeys));
            AddKeyBind(SpurReworkPlugin.BlastKey);
            AddKeyBind(SpurReworkPlugin.JumpKey);
            // The first Quality block holds the per-tier air-use counts, from 1 to 10, and the
            // Rare charge cost settings.
            if (SpurReworkPlugin.QualityLoaded)
            {
                AddIntSlider(SpurReworkPlugin.UncommonAirUses, 1, 10);
                AddIntSlider(SpurReworkPlugin.RareAirUses, 1, 10);
                AddIntSlider(SpurReworkPlugin.EpicAirUses, 1, 10);
                AddIntSlider(SpurReworkPlugin.LegendaryAirUses, 1, 10);
                ModSettingsManager.AddOption(new CheckBoxOption(SpurReworkPlugin.OverrideRareChargeCost));
                // This is built inline rather than through AddIntSlider, because AddIntSlider
                // takes no disabled check; the cost is greyed out while the override checkbox is
                // off.
                ModSettingsManager.AddOption(new IntSliderOption(SpurReworkPlugin.RareChargeCost,
                    new IntSliderConfig
                    {
                        min = 5,
                        max = 75,
                        checkIfDisabled = () => !SpurReworkPlugin.OverrideRareChargeCost.Value
                    }));
            }
            // One check is shared by all four Static Charge sliders, so a single checkbox greys
            // them all out.
            Func<bool> chargedDisabled = () => !SpurReworkPlugin.EnableCharged.Value;
            ModSettingsManager.AddOption(new CheckBoxOption(SpurReworkPlugin.EnableCharged));
            AddSlider(SpurReworkPlugin.ChargedDuration, 0f, 15f, 0.5f, "{0:0.0}s", chargedDisabled);
            AddSlider(SpurReworkPlugin.ChargedDurationPerStack, 0f, 5f, 0.25f, "{0:0.00}s", chargedDisabled);
            AddSlider(SpurReworkPlugin.ChargedAttackSpeed, 0f, 200f, 5f, "{0:0}%", chargedDisabled);
            AddSlider(SpurReworkPlugin.ChargedChargeSpeed, 0f, 200f, 5f, "{0:0}%", chargedDisabled);
            ModSettingsManager.AddOption(new CheckBoxOption(SpurReworkPlugin.EnableChargeBlock));
            // Combat duration depends only on the charge-block toggle.
            AddSlider(SpurReworkPlugin.CombatDuration, 0f, 20f, 0.5f, "{0:0.0}s",
                () => !SpurReworkPlugin.EnableChargeBlock.Value);
            // Both drain sliders are greyed out while the drain toggle is off.
            Func<bool> drainDisabled = () => !SpurReworkPlugin.EnableChargeDrain.Value;
            ModSettingsManager.AddOption(new CheckBoxOption(SpurReworkPlugin.EnableChargeDrain));
            AddSlider(SpurReworkPlugin.DangerDrainPerSecond, 0f, 10f, 0.5f, "{0:0.0}%/s", drainDisabled);
            AddSlider(SpurReworkPlugin.DangerDuration, 0f, 20f, 0.5f, "{0:0.0}s", drainDisabled);
            // The second Quality block adds the rework toggle and the per-tier charge reward
            // sliders.
            if (SpurReworkPlugin.QualityLoaded)
            {
                ModSettingsManager.AddOption(new CheckBoxOption(SpurReworkPlugin.EnableQualityRework));
                AddChargeSliders(SpurReworkPlugin.UncommonChargePerHit,
                    SpurReworkPlugin.UncommonChargePerKill, SpurReworkPlugin.UncommonChargePerKillPerStack);
                AddChargeSliders(SpurReworkPlugin.RareChargePerHit,
                    SpurReworkPlugin.RareChargePerKill, SpurReworkPlugin.RareChargePerKillPerStack);
                AddChargeSliders(SpurReworkPlugin.EpicChargePerHit,
                    SpurReworkPlugin.EpicChargePerKill, SpurReworkPlugin.EpicChargePerKillPerStack);
                AddChargeSliders(SpurReworkPlugin.LegendaryChargePerHit,
                    SpurReworkPlugin.LegendaryChargePerKill, SpurReworkPlugin.LegendaryChargePerKillPerStack);
            }
        }

        /// <summary>
        /// The hit reward only depends on the quality rework. The per-kill reward rides a buff, so with
        /// the Charged power off it could never fire - hence the two-setting dependency there.
        /// </summary>
        private static void AddChargeSliders(
            ConfigEntry<float> perHit, ConfigEntry<float> perKill, ConfigEntry<float> perKillPerStack)
        {
            Func<bool> reworkDisabled = () => !SpurReworkPlugin.EnableQualityRework.Value;
            // This is true when either setting is off. For example, with the rework on and Charged
            // off, the kill sliders are still greyed out.
            Func<bool> killsDisabled = () =>
                !SpurReworkPlugin.EnableQualityRework.Value || !SpurReworkPlugin.EnableCharged.Value;
            // The hit slider runs from 0 to 10 in steps of 0.5, so 2.5 shows as "2.5%". The kill
            // sliders allow up to 20.
            AddSlider(perHit, 0f, 10f, 0.5f, "{0:0.0}%", reworkDisabled);
            AddSlider(perKill, 0f, 20f, 0.5f, "{0:0.0}%", killsDisabled);
            AddSlider(perKillPerStack, 0f, 20f, 0.5f, "{0:0.0}%", killsDisabled);
        }

        /// <summary>
        /// Adds a float setting as a step slider with the given range, increment and format, greyed out
        /// while the optional check returns true.
        /// </summary>
        private static void AddSlider(ConfigEntry<float> entry, float min, float max, float increment,
            string format, Func<bool> disabled = null)
        {
            var slider = new StepSliderConfig
            {
                min = min,
                max = max,
                increment = increment,
                FormatString = format
            };
            // The check is only assigned when one was given, because calling a null delegate would
            // throw.
            if (disabled != null) { slider.checkIfDisabled = () => disabled(); }
            ModSettingsManager.AddOption(new StepSliderOption(entry, slider));
        }

        /// <summary>
        /// Int sliders carry no disabled check.
        /// </summary>
        private static void AddIntSlider(ConfigEntry<int> entry, int min, int max) =>
            ModSettingsManager.AddOption(new IntSliderOption(entry, new IntSliderConfig
            {
                min = min,
                max = max
            }));

        private static void AddKeyBind(ConfigEntry<KeyboardShortcut> entry) =>
            ModSettingsManager.AddOption(new KeyBindOption(entry, new KeyBindConfig
            {
                checkIfDisabled = () => !SpurReworkPlugin.UseCustomKeys.Value
            }));

        private static Sprite LoadIcon(string pluginLocation)
        {
            // The icon path is the directory of the plugin file joined with icon.png.
            string iconPath = Path.Combine(Path.GetDirectoryName(pluginLocation), "icon.png");
            if (!File.Exists(iconPath)) { return null; }
            // The 2x2 size is a placeholder, because LoadImage resizes the texture to the decoded
            // image. The Rect below therefore reads the real width and height, and the pivot is
            // the center.
            var texture = new Texture2D(2, 2);
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(iconPath))) { return null; }
            return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f));
        }
    }
}
