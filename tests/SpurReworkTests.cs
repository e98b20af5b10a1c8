/*
 * Checks the reworked Spur end to end. Each test spawns bodies, sets their charge and steps the
 * shared 60 Hz loop, then reads buffs, stats, health, velocity, item text and the settings page.
 * All tests share the one loaded plug-in, and settings change only through Set inside using
 * blocks, so every default is back before the next test. Expected values are mostly built from the
 * live settings rather than fixed numbers. A few assertions pin exact counts instead, such as the
 * 42 options, the 9 patched methods and the charge totals.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using ItemQualities;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RiskOfOptions;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using static SpurRework.SpurReworkPlugin;
using static SpurRework.Tests.Game;

namespace SpurRework.Tests
{
    /// <summary>
    /// Joining the collection shares one GameFixture, and xUnit runs these tests one after another.
    /// That matters because Time, Input.held and the settings are all static.
    /// </summary>
    [Collection("Game")]
    public class SpurReworkTests(GameFixture fixture)
    {
        private static readonly ItemDef Spur = DLC3Content.Items.JumpDamageStrike;

        [Fact]
        public void PluginLoadsWithSettingsBuffsMessageAndPatches()
        {
            // The fixture captured everything printed while loading, and any error-tagged line
            // fails here.
            Assert.DoesNotContain("[Error", fixture.LoadLog);
            // The section exists only if the plug-in bound its settings and saved them into the
            // freshly deleted file.
            Assert.Contains("[Static Charge]", File.ReadAllText(GameFixture.ConfigPath));
            Assert.All(new[] { SpurBuffs.Charged, SpurBuffs.InCombat, SpurBuffs.ChargeDrain },
                buff => Assert.NotEqual(BuffIndex.None, buff.buffIndex));
            // Harmony counts every patched method in the process, so a patch added anywhere
            // changes this number.
            Assert.Equal(9, Harmony.GetAllPatchedMethods().Count());
            // A default-built discharge request must pass through the networking layer without
            // throwing.
            new RequestDischargeMessage().Send(NetworkDestination.Server);
        }

        [Fact]
        public void ChargeRaisesSpeedAndJumpByStacks()
        {
            var body = Player(2);
            SetCharge(body, 50);
            // Half charge (50 of 100) gives half the bonus, and two stacks add the base plus one
            // per-stack share. With a base of 20 and 10 per stack, move speed becomes 1.15 times
            // base.
            Assert.Equal(body.baseMoveSpeed * (1f + 0.5f * (MoveSpeedBase.Value + MoveSpeedPerStack.Value) / 100f), body.moveSpeed, 0.01f);
            Assert.Equal(body.baseJumpPower * (1f + 0.5f * (JumpBase.Value + JumpPerStack.Value) / 100f), body.jumpPower, 0.01f);

            // A body without the item keeps its base speed even with the charge buff set on it.
            var plain = Spawn();
            SetCharge(plain, 50);
            Assert.Equal(plain.baseMoveSpeed, plain.moveSpeed);
        }

        [Fact]
        public void MovingChargesEveryStepAtChargeSpeed()
        {
            // Without the speed bonuses, walking at 7 m/s builds 7 charge a second times Charge Speed.
            using var noMoveBonus = Set(MoveSpeedBase, 0f);
            using var noMoveBonusPerStack = Set(MoveSpeedPerStack, 0f);
            // Each call spawns a fresh body, so the second measurement starts at zero charge and
            // only the setting differs.
            int ChargeAfterOneSecond()
            {
                var body = Player(2);
                Walk(body);
                Time.Run(1f);
                return Charge(body);
            }
            // One point under the full 7, or under 14 at double speed, is allowed, since charge is
            // a whole-number buff count.
            Assert.InRange(ChargeAfterOneSecond(), 6, 7);
            using (Set(ChargeSpeed, 2f)) { Assert.InRange(ChargeAfterOneSecond(), 13, 14); }
        }

        [Fact]
        public void CombatSkillBlocksWalkingChargeButNotSprinting()
        {
            var body = Player();
            Walk(body);
            // A combat skill sets the combat marker, and with it walking earns nothing for the
            // whole second.
            body.OnSkillActivated(Skill(body, combat: true));
            Time.Run(1f);
            Assert.True(body.HasBuff(SpurBuffs.InCombat));
            Assert.Equal(0, Charge(body));
            // Sprinting is left alone by the block, so charge must rise now.
            body.isSprinting = true;
            Time.Run(1f);
            Assert.True(Charge(body) > 0);
        }

        [Fact]
        public void CombatMarkNeedsCombatSkillAndChargeBlockAndRunsOut()
        {
            var body = Player();
            Walk(body);
            var skill = Skill(body, combat: false);
            // A skill that is not a combat skill leaves the marker off.
            body.OnSkillActivated(skill);
            Time.Step();
            Assert.False(body.HasBuff(SpurBuffs.InCombat));

            skill.isCombatSkill = true;
            body.OnSkillActivated(skill);
            // The activation is remembered. The step inside this block gives no marker, yet the
            // step after the setting returns does, with no new activation.
            using (Set(EnableChargeBlock, false))
            {
                Time.Step();
                Assert.False(body.HasBuff(SpurBuffs.InCombat));
            }
            Time.Step();
            Assert.True(body.HasBuff(SpurBuffs.InCombat));

            // After CombatDuration seconds of steps the marker has lapsed, and walking charges
            // again within half a second.
            Time.Run(CombatDuration.Value);
            Assert.False(body.HasBuff(SpurBuffs.InCombat));
            int charge = Charge(body);
            Time.Run(0.5f);
            Assert.True(Charge(body) > charge);
        }

        [Fact]
        public void DamageTakenDrainsChargeForDangerDuration()
        {
            var body = Player();
            SetCharge(body, 50);
            Hurt(body, Enemy(body).gameObject);
            // The body is not walking, so no new charge can hide the drain.
            Time.Run(2f);
            Assert.True(body.HasBuff(SpurBuffs.ChargeDrain));
            // Two seconds take twice the per-second rate. At 10 per second, 50 ends at 30, or at
            // 31 if a fraction is still owed.
            Assert.InRange(Charge(body), 50 - 2 * (int)DangerDrainPerSecond.Value, 50 - 2 * (int)DangerDrainPerSecond.Value + 1);
            // Running a whole DangerDuration from here outlasts the marker, whatever time it has
            // left.
            Time.Run(DangerDuration.Value);
            Assert.False(body.HasBuff(SpurBuffs.ChargeDrain));
        }

        [Fact]
        public void DrainIgnoresFallDamageAndPaysSeveralPointsInOneStep()
        {
            var body = Player();
            SetCharge(body, 50);
            // Fall damage with no attacker must neither set the drain marker nor take charge.
            Hurt(body, null, DamageType.FallDamage);
            Time.Step();
            Assert.False(body.HasBuff(SpurBuffs.ChargeDrain));
            Assert.Equal(50, Charge(body));

            // 180%/s owes 3 points on every 1/60 s step.
            using (Set(DangerDrainPerSecond, 180f))
            {
                Hurt(body, Enemy(body).gameObject);
                Time.Step();
            }
            Assert.Equal(47, Charge(body));
        }

        [Fact]
        public void InteractWhileHoldingJumpLaunchesAndBlastsOnce()
        {
            var body = Player();
            var enemy = Enemy(body);
            SetCharge(body, 30);
            // On the first step with both keys held, the upward velocity is set to exactly
            // jumpPower times LaunchMultiplier.
            float launch = body.jumpPower * LaunchMultiplier.Value;
            body.inputBank.jump.down = body.inputBank.interact.down = true;
            Time.Step();
            Assert.Equal(launch, body.characterMotor.velocity.y);
            // One blast spends all 30 points, not just part of them.
            Assert.Equal(0, Charge(body));
            float health = enemy.healthComponent.health;
            // The enemy 3 units away lost health, so the blast reached it.
            Assert.True(health < enemy.healthComponent.fullHealth);

            // Held down, the keys fire no second blast.
            SetCharge(body, 30);
            // 0.1 s is six steps with both keys still down and the charge refilled.
            Time.Run(0.1f);
            Assert.Equal(health, enemy.healthComponent.health);
        }

        [Fact]
        public void BlastNeedsChargeAFreePressAndKeepsAHigherUpwardSpeed()
        {
            var body = Player();
            var enemy = Enemy(body);
            // 24 charge is too little: the press fires nothing and keeps the charge.
            SetCharge(body, 24);
            Press(body);
            Assert.Equal(24, Charge(body));

            // The game's own trigger, Jump at full charge, fires nothing.
            SetCharge(body, 100);
            body.inputBank.jump.down = true;
            Time.Step();
            body.inputBank.jump.down = false;
            Assert.Equal(100, Charge(body));
            Assert.Equal(enemy.healthComponent.fullHealth, enemy.healthComponent.health);

            // An interactable in view blocks the blast. With BlockWhenInteractableInView off, the
            // next press spends the charge.
            body.GetComponent<InteractionDriver>().currentInteractable = new GameObject("Chest");
            Press(body);
            Assert.Equal(100, Charge(body));
            using (Set(BlockWhenInteractableInView, false)) { Press(body); }
            Assert.Equal(0, Charge(body));

            var rising = Player();
            SetCharge(rising, 30);
            // Already rising at 40, the body keeps that speed instead of dropping to the launch
            // speed. The two steps of Press then add gravity twice, giving 40 + 2 × Gravity / 60.
            Launch(rising, 40f);
            Press(rising);
            Assert.Equal(0, Charge(rising));
            Assert.Equal(40f + 2f * CharacterMotor.Gravity * Time.fixedDeltaTime, rising.characterMotor.velocity.y, 0.01f);
        }

        [Fact]
        public void AirUseNeedsGroundBufferOnceOrUsableInAir()
        {
            var body = Player();
            SetCharge(body, 100);
            Launch(body, 20f);
            // Half the GroundBuffer after leaving the ground, one press in the air still works.
            Time.Run(GroundBuffer.Value / 2f);
            Press(body);
            Assert.Equal(0, Charge(body));
            SetCharge(body, 100);
            // A second press in the same flight does nothing, because the buffer allows one use.
            Press(body);
            Assert.Equal(100, Charge(body));

            var late = Player();
            SetCharge(late, 100);
            Launch(late, 20f);
            // At 0.1 s past the buffer the press fails, until UsableInAir is turned on.
            Time.Run(GroundBuffer.Value + 0.1f);
            Press(late);
            Assert.Equal(100, Charge(late));
            using (Set(UsableInAir, true)) { Press(late); }
            Assert.Equal(0, Charge(late));
        }

        [Fact]
        public void CustomKeysFireOnlyWithControl()
        {
            // With custom keys on, the usual Jump plus Interact press no longer fires.
            using var customKeys = Set(UseCustomKeys, true);
            var body = Player();
            SetCharge(body, 30);
            Press(body);
            Assert.Equal(30, Charge(body));

            var localUser = body.master.playerCharacterMasterController.networkUser.localUser;
            // The custom keys fire only while the local user's UI is not focused. Input.held is
            // cleared in finally so no key stays down for later tests.
            Input.held.UnionWith(new[] { BlastKey.Value.MainKey, JumpKey.Value.MainKey });
            try
            {
                localUser.isUIFocused = true;
                Time.Step();
                Assert.Equal(30, Charge(body));
                localUser.isUIFocused = false;
                Time.Step();
                Assert.Equal(0, Charge(body));
            }
            finally { Input.held.Clear(); }
        }

        [Fact]
        public void ClientLaunchesAndServerFiresTheBlast()
        {
            var body = Player();
            var enemy = Enemy(body);
            SetCharge(body, 30);
            // Server mode is off only for the press, so the launch happens as on a client. The
            // damage and the Charged buff checked below must still appear.
            NetworkServer.active = false;
            try { Press(body); }
            finally { NetworkServer.active = true; }
            Assert.True(body.characterMotor.velocity.y > 0f);
            Assert.True(enemy.healthComponent.health < enemy.healthComponent.fullHealth);
            Assert.True(body.HasBuff(SpurBuffs.Charged));
        }

        [Fact]
        public void StaticChargeBoostsClearsMarkersAndRunsOut()
        {
            var body = Player(2);
            var enemy = Enemy(body);
            var skill = Skill(body, combat: true);
            body.OnSkillActivated(skill);
            Hurt(body, enemy.gameObject);
            Time.Step();
            // Before the blast, the combat skill sets one marker and the hit sets the other.
            Assert.True(body.HasBuff(SpurBuffs.InCombat) && body.HasBuff(SpurBuffs.ChargeDrain));

            SetCharge(body, 30);
            Press(body);
            // The blast fired on the first of Press's two steps, one step before the current
            // fixedTime.
            float granted = Time.fixedTime - Time.fixedDeltaTime;
            Assert.True(body.HasBuff(SpurBuffs.Charged));
            // Attack speed rises by ChargedAttackSpeed percent. A setting of 30 turns a base of
            // 1.0 into 1.3.
            Assert.Equal(body.baseAttackSpeed * (1f + ChargedAttackSpeed.Value / 100f), body.attackSpeed, 0.01f);
            // While Static Charge lasts, a new combat skill and a new hit set neither marker, and
            // the blast has already cleared the old ones.
            body.OnSkillActivated(skill);
            Hurt(body, enemy.gameObject);
            Time.Step();
            Assert.False(body.HasBuff(SpurBuffs.InCombat) || body.HasBuff(SpurBuffs.ChargeDrain));

            // Rising after the blast, the body charges at 7 m/s times the Charged Charge Speed bonus.
            int charge = Charge(body);
            Time.Run(0.5f);
            Assert.InRange(Charge(body) - charge, 5, 6);

            float duration = ChargedDuration.Value + ChargedDurationPerStack.Value;
            // Two stacks add one per-stack share to the duration. This runs to 0.05 s before the
            // end: if the buff was granted at 0.5 s, lasts 4 s and fixedTime is 1.0, it runs 3.45
            // s.
            Time.Run(granted + duration - 0.05f - Time.fixedTime);
            Assert.True(body.HasBuff(SpurBuffs.Charged));
            // 0.1 s later the end has passed and the buff is gone.
            Time.Run(0.1f);
            Assert.False(body.HasBuff(SpurBuffs.Charged));

            // With EnableCharged off, a blast grants no Static Charge.
            using (Set(EnableCharged, false))
            {
                SetCharge(body, 30);
                Press(body);
            }
            Assert.False(body.HasBuff(SpurBuffs.Charged));
        }

        [Fact]
        public void LandingAfterBlastTakesLessFallDamageOnce()
        {
            var body = Player();
            SetCharge(body, 30);
            float launch = body.jumpPower * LaunchMultiplier.Value;
            Press(body);
            // The landing after the blast is reduced. The next landing comes from a plain launch
            // at the same speed and takes full damage, so the reduction applies once.
            float reduced = Land(body);
            Launch(body, launch);
            float full = Land(body);
            Assert.True(full > 0f);
            // With a 50% reduction and 20 full damage, the blast landing costs 10.
            Assert.Equal(full * (1f - FallDamageReduction.Value / 100f), reduced, 0.01f);
        }

        [Fact]
        public void FallProtectionIsSpentWhenTheLandingHandlerThrows()
        {
            var body = Player();
            SetCharge(body, 30);
            float launch = body.jumpPower * LaunchMultiplier.Value;
            Press(body);
            // The handler throws from the game's damage event for this body only, so the landing
            // itself fails part way.
            Action<DamageReport> fail = report =>
            {
                if (report.victimBody == body) { throw new InvalidOperationException("landing failed"); }
            };
            GlobalEventManager.onServerDamageDealt += fail;
            // Even a failing landing must take the reduced damage and spend the protection.
            try { Assert.ThrowsAny<Exception>(() => Land(body)); }
            finally { GlobalEventManager.onServerDamageDealt -= fail; }
            // The body took no other damage, so the health missing from full is that one landing's
            // damage.
            float reduced = body.healthComponent.fullHealth - body.healthComponent.health;

            Launch(body, launch);
            // Dividing the reduction back out: with 50%, a 10-point landing means the next one
            // costs 20, so no protection was left.
            Assert.Equal(reduced / (1f - FallDamageReduction.Value / 100f), Land(body), 0.01f);
        }

        [Fact]
        public void LosingTheSpurClearsMarkersAndFallProtection()
        {
            // Static Charge is off because while it lasts the markers are not set, so they could
            // not be seen to clear.
            using var noCharged = Set(EnableCharged, false);
            var body = Player();
            var enemy = Enemy(body);
            SetCharge(body, 30);
            float launch = body.jumpPower * LaunchMultiplier.Value;
            Press(body);
            body.OnSkillActivated(Skill(body, combat: true));
            Hurt(body, enemy.gameObject);
            Time.Step();
            Assert.True(body.HasBuff(SpurBuffs.InCombat) && body.HasBuff(SpurBuffs.ChargeDrain));

            // Removing the item clears both markers at once, without a step in between.
            body.inventory.RemoveItem(Spur);
            Assert.False(body.HasBuff(SpurBuffs.InCombat) || body.HasBuff(SpurBuffs.ChargeDrain));
            float damage = Land(body);
            var plain = Spawn();
            Launch(plain, launch);
            // A plain body launched at the same speed takes the same landing damage, so the
            // blast's fall protection left with the item.
            Assert.Equal(Land(plain), damage, 0.01f);
        }

        [Fact]
        public void QualitySpurGetsAirUsesReworkedDamageAndChargeBack()
        {
            var body = QualityPlayer(QualityTier.Rare);
            var enemy = Enemy(body);
            SetCharge(body, 30);
            Press(body);
            // A Rare Spur's blast deals a flat 4 times the body's damage, with no speed scaling.
            // It then refunds RareChargePerHit into the emptied bar.
            Assert.Equal(enemy.healthComponent.fullHealth - body.damage * 4f, enemy.healthComponent.health, 0.01f);
            Assert.Equal((int)RareChargePerHit.Value, Charge(body));

            // Past the Ground Buffer, a Rare Spur still has its air uses, and no more.
            var flier = QualityPlayer(QualityTier.Rare);
            Launch(flier, 20f);
            Time.Run(GroundBuffer.Value + 0.1f);
            // This runs RareAirUses + 1 presses, each with 30 charge. Every press but the last
            // must spend charge, and the last must not.
            for (int use = 0; use <= RareAirUses.Value; use++)
            {
                SetCharge(flier, 30);
                Press(flier);
                Assert.Equal(use < RareAirUses.Value, Charge(flier) < 30);
            }
        }

        [Fact]
        public void RareChargeCostOverridesTheBlastsCost()
        {
            var body = QualityPlayer(QualityTier.Rare);
            // UsableInAir lets each press fire even after earlier blasts have sent the body into
            // the air.
            using var anywhere = Set(UsableInAir, true);
            using (Set(OverrideRareChargeCost, true))
            {
                SetCharge(body, 60);
                Press(body);
                // With the override on, a blast spends RareChargeCost instead of the whole bar.
                Assert.Equal(60 - RareChargeCost.Value, Charge(body));
                SetCharge(body, 30);
                Press(body);
                Assert.Equal(0, Charge(body));
            }
            // Once the override is back off, the same 60 is spent in full.
            SetCharge(body, 60);
            Press(body);
            Assert.Equal(0, Charge(body));
        }

        [Fact]
        public void ReworkOffLeavesTheGamesDamageAndNoChargeBack()
        {
            using var reworkOff = Set(EnableQualityRework, false);
            var body = QualityPlayer(QualityTier.Uncommon, 2);
            var enemy = Enemy(body);
            SetCharge(body, 30);
            // This is the game's own formula with two stacks: 4 + 2.8 = 6.8 times damage, scaled
            // by current speed over base speed.
            float gameDamage = body.damage * (4f + 2.8f) * body.moveSpeed / body.baseMoveSpeed;
            Press(body);
            Assert.Equal(enemy.healthComponent.fullHealth - gameDamage, enemy.healthComponent.health, 0.01f);
            // With the rework off, the hit refunds no charge.
            Assert.Equal(0, Charge(body));
        }

        [Fact]
        public void KillRewardsSumPerTierCarryFractionsAndStopAt100()
        {
            var body = QualityPlayer(QualityTier.Uncommon, 2);
            ItemQualitiesContent.ItemQualityGroups.JumpDamageStrike.GiveItem(body.inventory, QualityTier.Rare);
            // Kill rewards add up across tiers. Two Uncommon stacks pay twice the Uncommon
            // per-stack value, and the Rare stack adds RareChargePerKill.
            Assert.Equal(UncommonChargePerKillPerStack.Value * 2 + RareChargePerKill.Value, QualityCompat.ChargePerKill(body), 0.01f);

            // A blast kill pays a hit and a kill: stacks 3 deal 4 + 2.8 x 2 = 9.6 x damage.
            var victim = Enemy(body);
            victim.healthComponent.health = 1f;
            SetCharge(body, 30);
            Press(body);
            float perKill = QualityCompat.ChargePerKill(body);
            // A kill by the blast pays one hit and one kill into the emptied bar, and only the
            // whole-point part shows as charge.
            Assert.Equal((int)(RareChargePerHit.Value + perKill), Charge(body));

            // Kills while Static Charge lasts pay 0.5 each; the blast's half point carries over.
            using (Set(RareChargePerKill, 0.5f))
            using (Set(RareChargePerKillPerStack, 0f))
            using (Set(UncommonChargePerKillPerStack, 0f))
            {
                SetCharge(body, 10);
                // Two kills at 0.5 each plus the carried 0.5 add 1.5 to 10, giving 11 with half a
                // point still owed.
                for (int kill = 0; kill < 2; kill++)
                {
                    var enemy = Enemy(body);
                    enemy.healthComponent.TakeDamage(new DamageInfo { damage = 1000f, attacker = body.gameObject });
                }
                Assert.Equal(11, Charge(body));
                // At 100 the bar is full, and further kills add nothing.
                SetCharge(body, 100);
                Enemy(body).healthComponent.TakeDamage(new DamageInfo { damage = 1000f, attacker = body.gameObject });
                Enemy(body).healthComponent.TakeDamage(new DamageInfo { damage = 1000f, attacker = body.gameObject });
                Assert.Equal(100, Charge(body));
            }
        }

        [Fact]
        public void ItemTextFollowsTheSettings()
        {
            const string Desc = "ITEM_JUMPDAMAGESTRIKE_DESC", RareDesc = "ITEM_JUMPDAMAGESTRIKE_RARE_DESC";
            // The description prints the setting with up to two decimals and a percent sign, so
            // this match follows whatever the default is.
            Assert.Contains($"{MoveSpeedBase.Value:0.##}% ", Language.GetString(Desc));
            Assert.StartsWith("Moving around", Language.GetString("ITEM_JUMPDAMAGESTRIKE_PICKUP"));
            // Changing the setting rewrites both descriptions at once, and disposing brings the
            // old text back.
            using (Set(MoveSpeedBase, 55f))
            {
                Assert.Contains("55% ", Language.GetString(Desc));
                Assert.Contains("55% ", Language.GetString(RareDesc));
            }
            Assert.DoesNotContain("55% ", Language.GetString(Desc));
        }

        [Fact]
        public void ItemTextShowsOnlyTheEffectsThatAreOn()
        {
            const string Desc = "ITEM_JUMPDAMAGESTRIKE_DESC", RareDesc = "ITEM_JUMPDAMAGESTRIKE_RARE_DESC";
            // Each sentence belongs to one feature: Static Charge, the combat-skill block, the
            // drain, the fall reduction and the ground-only rule.
            string[] sentences = { "Static Charge</style> for", "combat skill", "drains", "less fall damage", "Usable on the ground" };
            Assert.All(sentences, sentence => Assert.Contains(sentence, Language.GetString(Desc)));
            Assert.Contains("every enemy killed", Language.GetString(RareDesc));
            using (Set(EnableCharged, false))
            using (Set(EnableChargeBlock, false))
            using (Set(EnableChargeDrain, false))
            using (Set(FallDamageReduction, 0f))
            using (Set(UsableInAir, true))
            {
                // With every feature off, none of these sentences remains. The Rare reward then
                // reads per hit instead of per kill, since kill rewards go with Static Charge.
                Assert.All(sentences, sentence => Assert.DoesNotContain(sentence, Language.GetString(Desc)));
                Assert.All(sentences, sentence => Assert.DoesNotContain(sentence, Language.GetString(RareDesc)));
                Assert.DoesNotContain("every enemy killed", Language.GetString(RareDesc));
                Assert.Contains("every enemy hit", Language.GetString(RareDesc));
            }
            // With the rework off, the Rare text is the game's own, with its 100% movement speed
            // and no per-hit refund.
            using (Set(EnableQualityRework, false))
            {
                Assert.Contains("100% movement speed", Language.GetString(RareDesc));
                Assert.DoesNotContain("every enemy hit", Language.GetString(RareDesc));
            }
        }

        [Fact]
        public void SettingsPageListsEveryOptionAndGreysOutLive()
        {
            Assert.StartsWith("Reworks Faraday Spur", ModSettingsManager.description);
            Assert.Equal(256, ModSettingsManager.icon.texture.width);
            var keys = ModSettingsManager.options.Select(option => option.configEntry.Definition.Key).ToList();
            // Adding, removing or reordering a setting changes this count and the first and last
            // keys.
            Assert.Equal(42, keys.Count);
            Assert.Equal(new[] { "Move Speed Base", "Legendary Charge Per Kill Per Stack" }, new[] { keys[0], keys[^1] });
            // An option counts as greyed only if it has a check and that check returns true now.
            // The check is read live, so it follows Set.
            bool Greyed(string key)
            {
                var config = ModSettingsManager.options.Single(option => option.configEntry.Definition.Key == key).config;
                return config.checkIfDisabled != null && config.checkIfDisabled();
            }
            // By default the custom key fields and Rare Charge Cost are greyed, since their
            // switches are off.
            Assert.True(Greyed("Blast Key") && Greyed("Jump Key") && Greyed("Rare Charge Cost"));
            Assert.False(Greyed("Charged Duration") || Greyed("Rare Charge Per Kill") || Greyed("Move Speed Base"));
            using (Set(UseCustomKeys, true)) { Assert.False(Greyed("Blast Key") || Greyed("Jump Key")); }
            // Turning Static Charge off greys its duration, its charge speed and the Rare per-kill
            // reward, but not the per-hit reward.
            using (Set(EnableCharged, false))
            {
                Assert.True(Greyed("Charged Duration") && Greyed("Charged Charge Speed") && Greyed("Rare Charge Per Kill"));
                Assert.False(Greyed("Rare Charge Per Hit"));
            }
        }

        [Fact]
        public void SettingsPageHasNoIconWithoutAPngBesideTheDll()
        {
            // Register adds options to the shared page, so the list and the icon are saved here
            // and put back in finally.
            var saved = ModSettingsManager.options.ToList();
            var icon = ModSettingsManager.icon;
            string folder = Directory.CreateTempSubdirectory().FullName;
            try
            {
                ModSettingsManager.icon = null;
                // Register runs first with no icon.png beside the given DLL path, then with a text
                // file that is not a PNG. Neither run may set an icon.
                RiskOfOptionsCompat.Register(Path.Combine(folder, "SpurRework.dll"));
                File.WriteAllText(Path.Combine(folder, "icon.png"), "not a picture");
                RiskOfOptionsCompat.Register(Path.Combine(folder, "SpurRework.dll"));
                Assert.Null(ModSettingsManager.icon);
            }
            finally
            {
                ModSettingsManager.options.Clear();
                ModSettingsManager.options.AddRange(saved);
                ModSettingsManager.icon = icon;
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void BuffIconsComeFromTheDllAndTheGame()
        {
            // The drain icon is loaded by the plug-in itself (64 pixels wide), while Static Charge
            // and the combat marker reuse the game's own sprites.
            Assert.Equal(64, SpurBuffs.ChargeDrain.iconSprite.texture.width);
            Assert.Same(RoR2Content.Buffs.AttackSpeedOnCrit.iconSprite, SpurBuffs.Charged.iconSprite);
            Assert.Same(DLC3Content.Buffs.JumpDamageStrikeCharge.iconSprite, SpurBuffs.InCombat.iconSprite);
        }
    }
}
