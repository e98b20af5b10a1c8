// The start: it plays the host's part. It registers ItemQualities and Risk of Options as present,
// loads the plug-in as the chainloader does, runs the game load, and lets a player with N Spur
// stacks (first argument, default 1) of an optional quality tier (second argument) sprint, blast
// beside two enemies and land.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using ItemQualities;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RoR2;
using SpurRework;
using UnityEngine;

// Order matters throughout: both dependency entries must exist before LoadPlugin so the plug-in's
// Awake finds them, and the game load runs after it. The player is then driven only by direct
// writes to its sprint flag, motor velocity and input buttons, with time advanced between them.
// The local functions re-read charge, buffs and enemy health on every call, so each print shows
// the latest state. Last come the item strings without their rich-text tags and every
// settings-page option with its value, range and greyed state.
int stacks = args.Length > 0 ? int.Parse(args[0]) : 1;
var tier = args.Length > 1 ? Enum.Parse<QualityTier>(args[1], true) : QualityTier.None;

// Empty PluginInfo objects are enough here, because the plug-in only checks that these keys exist.
Chainloader.PluginInfos[SpurReworkPlugin.ItemQualitiesGUID] = new PluginInfo();
Chainloader.PluginInfos[SpurReworkPlugin.RiskOfOptionsGUID] = new PluginInfo();
Chainloader.LoadPlugin(typeof(SpurReworkPlugin));
// A buff still unindexed after this call can't be set on any body, since SetBuffCount ignores
// BuffIndex.None.
RoR2Application.Load();

var player = BodyPrefab.Spawn(TeamIndex.Player, Vector3.zero);
if (tier == QualityTier.None) { player.inventory.GiveItem(DLC3Content.Items.JumpDamageStrike, stacks); }
else { ItemQualitiesContent.ItemQualityGroups.JumpDamageStrike.GiveItem(player.inventory, tier, stacks); }
var enemies = new[] { BodyPrefab.Spawn(TeamIndex.Monster, new Vector3(5f, 0f, 0f)), BodyPrefab.Spawn(TeamIndex.Monster, new Vector3(-5f, 0f, 0f)) };
int Charge() => player.GetBuffCount(DLC3Content.Buffs.JumpDamageStrikeCharge);
string Buffs() => string.Join(", ", BuffCatalog.buffDefs.Where(player.HasBuff).Select(buff => $"{buff.name} x{player.GetBuffCount(buff)}"));
string Health() => string.Join(", ", enemies.Select(enemy => $"{enemy.healthComponent.health:0.#}"));

Console.WriteLine($"Player with {stacks} Spur stack(s){(tier == QualityTier.None ? "" : $" of {tier} quality")}; enemies' health {Health()}");
// Sprints out and back for three seconds, ending where it started.
player.isSprinting = true;
// The speed is read once, at this moment: with sprinting on and no charge yet, 7 × 1.45 = 10.15,
// and any charge gained raises it further.
player.characterMotor.velocity = new Vector3(player.moveSpeed, 0f, 0f);
Time.Run(1.5f);
player.characterMotor.velocity = new Vector3(-player.moveSpeed, 0f, 0f);
Time.Run(1.5f);
Console.WriteLine($"After sprinting 3 s: charge {Charge()}, move speed {player.moveSpeed:0.00}, jump power {player.jumpPower:0.00}");
player.isSprinting = false;
player.characterMotor.velocity = Vector3.zero;

// Holds Jump, then presses Interact.
player.inputBank.jump.down = true;
// Jump is held alone for one step, so Interact is pressed while Jump is already down, as the item
// text describes.
Time.Step();
player.inputBank.interact.down = true;
Time.Step();
player.inputBank.interact.down = player.inputBank.jump.down = false;
Console.WriteLine($"Blast: upward speed {player.characterMotor.velocity.y:0.00}, charge {Charge()}, " +
    $"enemies hit {enemies.Count(enemy => enemy.healthComponent.health < enemy.healthComponent.fullHealth)}, enemies' health {Health()}");
Console.WriteLine($"Buffs: {Buffs()}; attack speed {player.attackSpeed:0.00}");
float healthBeforeLanding = player.healthComponent.health;
// The loop always takes at least one step, so a player who was never launched leaves after a
// single step with no fall damage.
do { Time.Step(); } while (!player.characterMotor.isGrounded);
Console.WriteLine($"Landed: fall damage taken {healthBeforeLanding - player.healthComponent.health:0.##}; buffs: {Buffs()}");

// Strips tags such as <style=cIsUtility>; a token with no text comes back unchanged from
// Language.GetString.
string Shown(string token) => Regex.Replace(Language.GetString(token), "<[^>]*>", "");
Console.WriteLine($"\nItem: {Shown("ITEM_JUMPDAMAGESTRIKE_PICKUP")}\n{Shown("ITEM_JUMPDAMAGESTRIKE_DESC")}");
if (tier != QualityTier.None)
{
    string prefix = $"ITEM_JUMPDAMAGESTRIKE_{tier.ToString().ToUpperInvariant()}_";
    Console.WriteLine($"\n{tier}: {Shown(prefix + "PICKUP")}\n{Shown(prefix + "DESC")}");
}

Console.WriteLine($"\nSettings page: {ModSettingsManager.description}");
var icon = ModSettingsManager.icon;
// A Unity object tests false when null, so a missing icon prints none.
Console.WriteLine(icon ? $"Icon: {icon.texture.width}x{icon.texture.height}" : "Icon: none");
foreach (var option in ModSettingsManager.options)
{
    var entry = option.configEntry;
    string range = option.config switch
    {
        StepSliderConfig slider => $" [{string.Format(slider.FormatString, slider.min)} to {string.Format(slider.FormatString, slider.max)}, step {slider.increment}]",
        IntSliderConfig slider => $" [{slider.min} to {slider.max}]",
        _ => ""
    };
    string value = option.config is StepSliderConfig step ? string.Format(step.FormatString, entry.BoxedValue) : $"{entry.BoxedValue}";
    // An option without a delegate is never greyed out.
    bool greyed = option.config.checkIfDisabled != null && option.config.checkIfDisabled();
    Console.WriteLine($"  {entry.Definition.Key} = {value}{range}{(greyed ? " (greyed out)" : "")}");
}
