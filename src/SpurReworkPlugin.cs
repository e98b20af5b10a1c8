/*
 * Defines the SpurRework plug-in. On load it binds every setting in the BepInEx config to a public
 * static entry that other code reads through .Value, checks which optional plug-ins the
 * chainloader already lists, calls SpurBuffs.Register, registers a network message type and
 * applies the Harmony patches in SpurPatches, then writes the item's language tokens. Every
 * entry's change event calls WriteItemText again, so the pickup and description strings follow the
 * current settings. The description joins BonusesText, ExtraEffectsText and a ground-use clause,
 * and ItemQualities may add its tier strings to the same token set before it goes to LanguageAPI.
 * None of the static entries or derived flags hold a value until Awake has run.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using R2API;
using R2API.Networking;

namespace SpurRework
{
    /// <summary>
    /// Both dependencies are soft: the plug-in loads whether or not Risk of Options and
    /// ItemQualities are installed, and Awake checks for each before using it.
    /// </summary>
    [BepInPlugin(GUID, "SpurRework", "1.0.0")]
    [BepInDependency(RiskOfOptionsGUID, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(ItemQualitiesGUID, BepInDependency.DependencyFlags.SoftDependency)]
    public class SpurReworkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves both as the plug-in's GUID and as the Harmony instance id.
        /// </summary>
        public const string GUID = "SpurRework";
        /// <summary>
        /// These must equal the GUIDs under which the chainloader lists those plug-ins, since Awake
        /// looks them up in PluginInfos.
        /// </summary>
        public const string RiskOfOptionsGUID = "com.rune580.riskofoptions";
        public const string ItemQualitiesGUID = "com.Gorakh.ItemQualities";

        /// <summary>
        /// Set from the plug-in's logger in Awake and null until then.
        /// </summary>
        public static ManualLogSource Log;

        /// <summary>
        /// Percent bonuses at full charge, printed in BonusesText with the format 0.##, so 30 shows
        /// as 30 and 12.345 as 12.35.
        /// </summary>
        public static ConfigEntry<float> MoveSpeedBase;
        public static ConfigEntry<float> MoveSpeedPerStack;
        public static ConfigEntry<float> JumpBase;
        public static ConfigEntry<float> JumpPerStack;
        public static ConfigEntry<float> ChargeSpeed;
        public static ConfigEntry<float> LaunchMultiplier;
        public static ConfigEntry<bool> UsableInAir;
        /// <summary>
        /// Seconds; it appears in the description only while UsableInAir is off.
        /// </summary>
        public static ConfigEntry<float> GroundBuffer;
        public static ConfigEntry<float> FallDamageReduction;
        public static ConfigEntry<bool> BlockWhenInteractableInView;
        public static ConfigEntry<bool> UseCustomKeys;
        public static ConfigEntry<KeyboardShortcut> BlastKey;
        public static ConfigEntry<KeyboardShortcut> JumpKey;
        public static ConfigEntry<bool> EnableCharged;
        public static ConfigEntry<float> ChargedDuration;
        public static ConfigEntry<float> ChargedDurationPerStack;
        public static ConfigEntry<float> ChargedAttackSpeed;
        public static ConfigEntry<float> ChargedChargeSpeed;
        public static ConfigEntry<bool> EnableChargeBlock;
        public static ConfigEntry<float> CombatDuration;
        public static ConfigEntry<bool> EnableChargeDrain;
        public static ConfigEntry<float> DangerDrainPerSecond;
        public static ConfigEntry<float> DangerDuration;
        /// <summary>
        /// Air blasts allowed before landing, one entry per quality tier.
        /// </summary>
        public static ConfigEntry<int> UncommonAirUses;
        public static ConfigEntry<int> RareAirUses;
        public static ConfigEntry<int> EpicAirUses;
        public static ConfigEntry<int> LegendaryAirUses;
        public static ConfigEntry<bool> OverrideRareChargeCost;
        public static ConfigEntry<int> RareChargeCost;
        public static ConfigEntry<bool> EnableQualityRework;
        /// <summary>
        /// Charge regained per blast hit and per kill for each quality tier; by their descriptions,
        /// the per-stack value counts once for every stack past the first.
        /// </summary>
        public static ConfigEntry<float> UncommonChargePerHit;
        public static ConfigEntry<float> UncommonChargePerKill;
        public static ConfigEntry<float> UncommonChargePerKillPerStack;
        public static ConfigEntry<float> RareChargePerHit;
        public static ConfigEntry<float> RareChargePerKill;
        public static ConfigEntry<float> RareChargePerKillPerStack;
        public static ConfigEntry<float> EpicChargePerHit;
        public static ConfigEntry<float> EpicChargePerKill;
        public static ConfigEntry<float> EpicChargePerKillPerStack;
        public static ConfigEntry<float> LegendaryChargePerHit;
        public static ConfigEntry<float> LegendaryChargePerKill;
        public static ConfigEntry<float> LegendaryChargePerKillPerStack;

        /// <summary>
        /// Set once in Awake from the chainloader's list and false before that.
        /// </summary>
        public static bool QualityLoaded { get; private set; }

        /// <summary>
        /// Because of &amp;&amp;, EnableQualityRework is never read when ItemQualities is absent;
        /// otherwise it needs Awake to have bound the entry.
        /// </summary>
        public static bool QualityReworkActive => QualityLoaded && EnableQualityRework.Value;

        // Static Charge can only be granted when it is on and lasts some time.
        public static bool ChargedActive => EnableCharged.Value && ChargedDuration.Value > 0f;

        /// <summary>
        /// A drain rate of 0 or less counts as off even while the switch is on.
        /// </summary>
        public static bool ChargeDrainActive => EnableChargeDrain.Value && DangerDrainPerSecond.Value > 0f;

        // The description's opening: the move speed and jump power bonuses at full charge.
        public static string BonusesText =>
            "Moving builds up to <style=cIsUtility>100% charge</style>. At full charge, gain " +
            $"<style=cIsUtility>{MoveSpeedBase.Value:0.##}% <style=cStack>(+{MoveSpeedPerStack.Value:0.##}% per stack)</style> movement speed</style> and " +
            $"<style=cIsUtility>{JumpBase.Value:0.##}% <style=cStack>(+{JumpPerStack.Value:0.##}% per stack)</style> jump power</style>, less at lower charge. ";

        // One sentence, each starting with a space, for every extra effect that is on.
        public static string ExtraEffectsText =>
            (ChargedActive
                ? $" A blast at 25% charge or higher grants <style=cIsUtility>Static Charge</style> for {ChargedDuration.Value:0.##}s <style=cStack>(+{ChargedDurationPerStack.Value:0.##}s per stack)</style>: " +
                  $"<style=cIsDamage>+{ChargedAttackSpeed.Value:0.##}% attack speed</style> and <style=cIsUtility>+{ChargedChargeSpeed.Value:0.##}% charge speed</style>."
                : "") +
            (EnableChargeBlock.Value
                ? $" For {CombatDuration.Value:0.##}s after using a combat skill, charge only builds while sprinting."
                : "") +
            (ChargeDrainActive
                ? $" Taking damage drains <style=cIsHealth>{DangerDrainPerSecond.Value:0.##}% charge per second</style> for {DangerDuration.Value:0.##}s."
                : "") +
            (FallDamageReduction.Value > 0f
                ? $" The landing after a blast takes <style=cIsUtility>{FallDamageReduction.Value:0.##}% less fall damage</style>."
                : "");

        /// <summary>
        /// The order here matters: every bind comes before anything that reads a value, and
        /// WriteItemText runs last because it needs both the entries and QualityLoaded.
        /// </summary>
        private void Awake()
        {
            Log = Logger;

            // Section and key name each setting in the .cfg file, so renaming either makes a value
            // saved under the old name go unread.
            MoveSpeedBase = Bind("Bonuses", "Move Speed Base", 30f, "Move speed bonus at full charge with one stack, in percent.");
            MoveSpeedPerStack = Bind("Bonuses", "Move Speed Per Stack", 15f, "Move speed bonus at full charge for each extra stack, in percent.");
            JumpBase = Bind("Bonuses", "Jump Base", 30f, "Jump power bonus at full charge with one stack, in percent.");
            JumpPerStack = Bind("Bonuses", "Jump Per Stack", 15f, "Jump power bonus at full charge for each extra stack, in percent.");
            ChargeSpeed = Bind("Charge", "Charge Speed", 1f, "Multiplier on how fast moving builds charge.");
            LaunchMultiplier = Bind("Blast", "Launch Multiplier", 1.5f, "Upward launch of a blast, as a multiple of jump power. 0 turns the launch off.");
            UsableInAir = Bind("Blast", "Usable In Air", false, "Whether the blast can be fired at any time in the air.");
            GroundBuffer = Bind("Blast", "Ground Buffer", 0.25f, "Seconds after leaving the ground in which one blast can still be fired.");
            FallDamageReduction = Bind("Blast", "Fall Damage Reduction", 50f, "Percent less fall damage on the landing after a blast.");
            BlockWhenInteractableInView = Bind("Blast", "Block When Interactable In View", true, "An interactable in view takes the Interact press instead of the blast.");
            UseCustomKeys = Bind("Keys", "Use Custom Keys", false, "Fire the blast with Blast Key and Jump Key instead of Interact and Jump.");
            BlastKey = Bind("Keys", "Blast Key", new KeyboardShortcut(UnityEngine.KeyCode.F), "Key that fires the blast while Jump Key is held.");
            JumpKey = Bind("Keys", "Jump Key", new KeyboardShortcut(UnityEngine.KeyCode.Space), "Key held while Blast Key is pressed.");
            EnableCharged = Bind("Static Charge", "Enable Charged", true, "A blast at 25% charge or higher grants Static Charge.");
            ChargedDuration = Bind("Static Charge", "Charged Duration", 4f, "Seconds that Static Charge lasts with one stack.");
            ChargedDurationPerStack = Bind("Static Charge", "Charged Duration Per Stack", 1f, "Extra seconds of Static Charge for each extra stack.");
            ChargedAttackSpeed = Bind("Static Charge", "Charged Attack Speed", 30f, "Attack speed bonus while Static Charge lasts, in percent.");
            ChargedChargeSpeed = Bind("Static Charge", "Charged Charge Speed", 50f, "Charge speed bonus while Static Charge lasts, in percent.");
            EnableChargeBlock = Bind("Combat", "Enable Charge Block", true, "After a combat skill, charge only builds while sprinting.");
            CombatDuration = Bind("Combat", "Combat Duration", 3f, "Seconds that a combat skill keeps the body In Combat.");
            EnableChargeDrain = Bind("Danger", "Enable Charge Drain", true, "Taking damage drains charge for a while.");
            DangerDrainPerSecond = Bind("Danger", "Danger Drain Per Second", 2f, "Charge drained per second while in danger, in percent.");
            DangerDuration = Bind("Danger", "Danger Duration", 4f, "Seconds that damage taken keeps the body in danger.");
            UncommonAirUses = Bind("Quality", "Uncommon Air Uses", 1, "Blasts in the air before landing with an Uncommon Spur.");
            RareAirUses = Bind("Quality", "Rare Air Uses", 2, "Blasts in the air before landing with a Rare Spur.");
            EpicAirUses = Bind("Quality", "Epic Air Uses", 3, "Blasts in the air before landing with an Epic Spur.");
            LegendaryAirUses = Bind("Quality", "Legendary Air Uses", 4, "Blasts in the air before landing with a Legendary Spur.");
            OverrideRareChargeCost = Bind("Quality", "Override Rare Charge Cost", false, "Replace the Rare Spur's charge cost per blast with Rare Charge Cost.");
            RareChargeCost = Bind("Quality", "Rare Charge Cost", 50, "Charge that a Rare Spur's blast costs while the override is on.");
            EnableQualityRework = Bind("Quality", "Enable Quality Rework", true, "Quality Spurs deal fixed blast damage and regain charge from blast hits and kills.");
            UncommonChargePerHit = Bind("Quality", "Uncommon Charge Per Hit", 1f, "Charge regained per enemy hit by an Uncommon Spur's blast.");
            UncommonChargePerKill = Bind("Quality", "Uncommon Charge Per Kill", 2f, "Charge regained per kill with an Uncommon Spur.");
            UncommonChargePerKillPerStack = Bind("Quality", "Uncommon Charge Per Kill Per Stack", 1f, "Charge regained per kill for each extra Uncommon stack.");
            RareChargePerHit = Bind("Quality", "Rare Charge Per Hit", 1.5f, "Charge regained per enemy hit by a Rare Spur's blast.");
            // By these descriptions, with the defaults, a Rare Spur at three stacks regains 3 + 2
            // × 1.5 = 6 charge per kill.
            RareChargePerKill = Bind("Quality", "Rare Charge Per Kill", 3f, "Charge regained per kill with a Rare Spur.");
            RareChargePerKillPerStack = Bind("Quality", "Rare Charge Per Kill Per Stack", 1.5f, "Charge regained per kill for each extra Rare stack.");
            EpicChargePerHit = Bind("Quality", "Epic Charge Per Hit", 2f, "Charge regained per enemy hit by an Epic Spur's blast.");
            EpicChargePerKill = Bind("Quality", "Epic Charge Per Kill", 4f, "Charge regained per kill with an Epic Spur.");
            EpicChargePerKillPerStack = Bind("Quality", "Epic Charge Per Kill Per Stack", 2f, "Charge regained per kill for each extra Epic stack.");
            LegendaryChargePerHit = Bind("Quality", "Legendary Charge Per Hit", 3f, "Charge regained per enemy hit by a Legendary Spur's blast.");
            LegendaryChargePerKill = Bind("Quality", "Legendary Charge Per Kill", 5f, "Charge regained per kill with a Legendary Spur.");
            LegendaryChargePerKillPerStack = Bind("Quality", "Legendary Charge Per Kill Per Stack", 2.5f, "Charge regained per kill for each extra Legendary stack.");

            // The key is present only if the chainloader already lists ItemQualities when this
            // Awake runs; later changes to the list are not seen.
            QualityLoaded = Chainloader.PluginInfos.ContainsKey(ItemQualitiesGUID);

            // Runs during Awake, before the game load that gives added buffs their indexes.
            SpurBuffs.Register();
            // A message type has to be registered before any instance of it is sent.
            NetworkingAPI.RegisterMessageType<RequestDischargeMessage>();
            // Init runs before the patches are applied.
            SpurPatches.Init();
            // Applies only the patches declared in SpurPatches, under this plug-in's GUID as
            // Harmony id.
            new Harmony(GUID).CreateClassProcessor(typeof(SpurPatches)).Patch();

            // Risk of Options is reached only when installed; Info.Location passes on the
            // plug-in's file location.
            if (Chainloader.PluginInfos.ContainsKey(RiskOfOptionsGUID))
            {
                RiskOfOptionsCompat.Register(Info.Location);
            }

            // Writes the first text once every entry exists; from here on each setting change
            // rewrites it.
            WriteItemText();
        }

        // Every setting rewrites the item text when it changes.
        private ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Config.Bind gives back the value already saved in the file if there is one, else the
            // default, so the handler added next never fires for the loaded value.
            var entry = Config.Bind(section, key, defaultValue, description);
            // Any change rebuilds every token, since one text reads many settings;
            // ExtraEffectsText alone reads eleven.
            entry.SettingChanged += (sender, args) => WriteItemText();
            return entry;
        }

        /// <summary>
        /// Builds the tokens from the current settings into a new dictionary on each call and
        /// passes them to LanguageAPI.Add under the same keys every time.
        /// </summary>
        private static void WriteItemText()
        {
            // The blast area 17m-32m (+7.5m per stack) is fixed text that no setting changes; with
            // the defaults the description ends "Usable on the ground, or within 0.25s of leaving
            // it."
            var tokens = new Dictionary<string, string>
            {
                ["ITEM_JUMPDAMAGESTRIKE_PICKUP"] =
                    "Moving around builds up movement speed and jump height. At 25% charge or higher, press Interact while holding Jump to discharge into an electric blast that launches you upward.",
                ["ITEM_JUMPDAMAGESTRIKE_DESC"] = BonusesText +
                    "At 25% charge or higher, pressing <style=cIsUtility>Interact</style> while holding <style=cIsUtility>Jump</style> launches you upward, " +
                    "consumes the charge and triggers an <style=cIsDamage>explosive discharge</style> " +
                    "in a 17m-32m <style=cStack>(+7.5m per stack)</style> area." +
                    ExtraEffectsText +
                    (UsableInAir.Value ? "" : $" Usable on the ground, or within {GroundBuffer.Value:0.##}s of leaving it.")
            };
            // Tier tokens go into the same dictionary, so a single LanguageAPI.Add call covers the
            // base and quality text.
            if (QualityLoaded)
            {
                QualityCompat.AddItemText(tokens);
            }
            LanguageAPI.Add(tokens);
        }
    }
}
