using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using ItemQualities;
using ItemQualities.Utilities.Extensions;
using RoR2;

namespace SpurRework
{
    /// <summary>
    /// The bridge to ItemQualities. It quarantines that dependency: call these helpers only when
    /// SpurReworkPlugin.QualityLoaded is true, or the method's JIT load will throw without
    /// ItemQualities present. Most of these read the highest quality tier held of Jump Damage Strike.
    /// </summary>
    internal static class QualityCompat
    {
        // NoInlining keeps the ItemQualities types inside these bodies, so they are only resolved
        // when one of these methods actually runs.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static ItemQualityCounts Counts(CharacterBody body) =>
            body.inventory.GetItemCountsEffective(ItemQualitiesContent.ItemQualityGroups.JumpDamageStrike);

        /// <summary>Highest tier held, or QualityTier.None when the body has no inventory.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static QualityTier HighestTier(CharacterBody body) =>
            !body.inventory ? QualityTier.None : Counts(body).HighestQuality;

        /// <summary>How many air blasts the body's highest quality tier allows.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int AirUses(CharacterBody body)
        {
            switch (HighestTier(body))
            {
                case QualityTier.Uncommon: return SpurReworkPlugin.UncommonAirUses.Value;
                case QualityTier.Rare: return SpurReworkPlugin.RareAirUses.Value;
                case QualityTier.Epic: return SpurReworkPlugin.EpicAirUses.Value;
                case QualityTier.Legendary: return SpurReworkPlugin.LegendaryAirUses.Value;
                // QualityTier.None means no quality stacks or no inventory, so there are no air
                // uses.
                default: return 0;
            }
        }

        /// <summary>Whether the body qualifies for the quality-tier reward at all.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool HasQualitySpur(CharacterBody body) =>
            HighestTier(body) != QualityTier.None;

        /// <summary>
        /// Sets the charge left after a blast from the configured Rare blast cost. Only acts when the
        /// override is enabled and the highest tier held is Rare.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyChargeCost(CharacterBody body, int chargeBefore)
        {
            // Below 25 charge no blast fires, and with the override off the charge is left as the
            // blast set it. The tier lookup is skipped in either case.
            if (!SpurReworkPlugin.OverrideRareChargeCost.Value || chargeBefore < 25) { return; }
            if (HighestTier(body) != QualityTier.Rare) { return; }
            // Clamped at zero so the stack count never goes negative. For example, 60 charge with
            // a cost of 50 leaves 10, and 30 charge with a cost of 50 leaves 0.
            int target = Math.Max(0, chargeBefore - SpurReworkPlugin.RareChargeCost.Value);
            // This overwrites whatever charge count the blast left behind, so the Rare cost
            // replaces the blast's own cost.
            body.SetBuffCount(DLC3Content.Buffs.JumpDamageStrikeCharge.buffIndex, target);
        }

        /// <summary>Charge returned per enemy hit by the blast for the body's highest quality tier.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float ChargePerBlastHit(CharacterBody body)
        {
            switch (HighestTier(body))
            {
                case QualityTier.Uncommon: return SpurReworkPlugin.UncommonChargePerHit.Value;
                case QualityTier.Rare: return SpurReworkPlugin.RareChargePerHit.Value;
                case QualityTier.Epic: return SpurReworkPlugin.EpicChargePerHit.Value;
                case QualityTier.Legendary: return SpurReworkPlugin.LegendaryChargePerHit.Value;
                default: return 0f;
            }
        }

        /// <summary>
        /// Combined charge returned per kill: every tier's per-stack value times the stacks held of it,
        /// with one stack of the highest tier counted at that tier's base value instead.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float ChargePerKill(CharacterBody body)
        {
            // Checked before Counts, which reads body.inventory directly.
            if (!body.inventory) { return 0f; }
            ItemQualityCounts counts = Counts(body);
            // Each tier's per-stack value is multiplied by its own stack count.
            float perStack = SpurReworkPlugin.UncommonChargePerKillPerStack.Value * counts.UncommonCount +
                SpurReworkPlugin.RareChargePerKillPerStack.Value * counts.RareCount +
                SpurReworkPlugin.EpicChargePerKillPerStack.Value * counts.EpicCount +
                SpurReworkPlugin.LegendaryChargePerKillPerStack.Value * counts.LegendaryCount;
            // One stack of the highest tier is swapped from its per-stack value to its base value.
            // For example, with 2 Uncommon stacks at 1, 1 Rare stack at 2 and a Rare base of 5:
            // perStack is 4, and the result is 4 + 5 - 2 = 7.
            switch (counts.HighestQuality)
            {
                case QualityTier.Uncommon:
                    return perStack + SpurReworkPlugin.UncommonChargePerKill.Value - SpurReworkPlugin.UncommonChargePerKillPerStack.Value;
                case QualityTier.Rare:
                    return perStack + SpurReworkPlugin.RareChargePerKill.Value - SpurReworkPlugin.RareChargePerKillPerStack.Value;
                case QualityTier.Epic:
                    return perStack + SpurReworkPlugin.EpicChargePerKill.Value - SpurReworkPlugin.EpicChargePerKillPerStack.Value;
                case QualityTier.Legendary:
                    return perStack + SpurReworkPlugin.LegendaryChargePerKill.Value - SpurReworkPlugin.LegendaryChargePerKillPerStack.Value;
                // With no quality tier, all counts are zero and there is no reward.
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Writes the pickup and description tokens for all four tiers. The charge costs and speed
        /// damage values are fixed text, except the Rare cost, which tracks the same override that
        /// ApplyChargeCost applies.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddItemText(Dictionary<string, string> tokens)
        {
            AddTier(tokens, "UNCOMMON", 75, 150, SpurReworkPlugin.UncommonAirUses.Value,
                SpurReworkPlugin.UncommonChargePerHit, SpurReworkPlugin.UncommonChargePerKill,
                SpurReworkPlugin.UncommonChargePerKillPerStack);
            // 50 is the Rare cost shown while the override is off.
            int rareCost = SpurReworkPlugin.OverrideRareChargeCost.Value ? SpurReworkPlugin.RareChargeCost.Value : 50;
            AddTier(tokens, "RARE", rareCost, 250, SpurReworkPlugin.RareAirUses.Value,
                SpurReworkPlugin.RareChargePerHit, SpurReworkPlugin.RareChargePerKill,
                SpurReworkPlugin.RareChargePerKillPerStack);
            AddTier(tokens, "EPIC", 25, 350, SpurReworkPlugin.EpicAirUses.Value,
                SpurReworkPlugin.EpicChargePerHit, SpurReworkPlugin.EpicChargePerKill,
                SpurReworkPlugin.EpicChargePerKillPerStack);
            AddTier(tokens, "LEGENDARY", 10, 500, SpurReworkPlugin.LegendaryAirUses.Value,
                SpurReworkPlugin.LegendaryChargePerHit, SpurReworkPlugin.LegendaryChargePerKill,
                SpurReworkPlugin.LegendaryChargePerKillPerStack);
        }

        // With the quality rework on, the movement-speed damage bonus is left out of the text.
        private static void AddTier(
            Dictionary<string, string> tokens, string tier, int chargeCost, int damagePerSpeed,
            int airUses, ConfigEntry<float> perHit, ConfigEntry<float> perKill, ConfigEntry<float> perKillPerStack)
        {
            // The air use count only appears in the text when air use is restricted.
            bool limited = !SpurReworkPlugin.UsableInAir.Value;
            bool reworked = SpurReworkPlugin.EnableQualityRework.Value;
            bool anyHitReward = reworked && perHit.Value > 0f;
            // The kill reward rides Static Charge, so it is only mentioned while that buff is active.
            bool anyKillReward = reworked && SpurReworkPlugin.ChargedActive &&
                (perKill.Value > 0f || perKillPerStack.Value > 0f);
            string pickupReward = reworked
                ? "Reduce charge used per blast" +
                  (anyHitReward || anyKillReward ? ", and regain charge from blast hits and kills." : ".")
                : "Increase damage based on movement speed and reduce charge used per blast.";
            // Assigning by key replaces any earlier text, so this can be rerun after settings
            // change.
            tokens["ITEM_JUMPDAMAGESTRIKE_" + tier + "_PICKUP"] =
                "Moving around builds up movement speed and jump height. At 25% charge or higher, press Interact while holding Jump to discharge into an electric blast that launches you upward.\n<sprite name=\"Quality\"> " +
                pickupReward +
                (limited ? $" Use it {airUses} times in the air." : "");

            string description = SpurReworkPlugin.BonusesText +
                "At 25% charge or higher, pressing <style=cIsUtility>Interact</style> while holding <style=cIsUtility>Jump</style> launches you upward, " +
                $"consumes <sprite name=\"Quality\"> <style=cIsUtility>{chargeCost}%</style> charge and triggers an <style=cIsDamage>explosive discharge</style> for " +
                "<style=cIsDamage>400% <style=cStack>(+280% per stack)</style> damage</style>, " +
                (reworked ? "" : $"plus an additional <sprite name=\"Quality\"> <style=cIsDamage>{damagePerSpeed}% <style=cStack>(+{damagePerSpeed}% per stack)</style> damage</style> for every <style=cIsUtility>100% movement speed</style>, ") +
                "in a 17m-32m <style=cStack>(+7.5m per stack)</style> area.";
            // The 0.## format drops trailing zeros, so 2.5 prints as "2.5" and 3 prints as "3".
            if (anyHitReward) { description += $" Gain <sprite name=\"Quality\"> <style=cIsUtility>{perHit.Value:0.##}% charge</style> for every enemy hit by the blast."; }
            if (anyKillReward) { description += $" While you have <style=cIsUtility>Static Charge</style>, gain <sprite name=\"Quality\"> <style=cIsUtility>{perKill.Value:0.##}% <style=cStack>(+{perKillPerStack.Value:0.##}% per stack)</style> charge</style> for every enemy killed, including kills by the blast."; }
            tokens["ITEM_JUMPDAMAGESTRIKE_" + tier + "_DESC"] =
                description +
                SpurReworkPlugin.ExtraEffectsText +
                (limited
                    ? $" Usable on the ground, or <sprite name=\"Quality\"> <style=cIsUtility>{airUses} times</style> before landing."
                    : "");
        }
    }
}
