/*
 * Reworks the Spur item through Harmony patches and server event hooks. Transpilers swap the
 * item's fixed per-charge move speed and jump bonuses for stack-scaled ones, scale how fast charge
 * builds, and stop charging in combat unless the body is sprinting. On each FixedUpdate, the
 * server sets combat and danger marker buffs and drains charge. The owning side watches for a
 * blast press with jump held, then calls Discharge or sends RequestDischargeMessage. Discharge is
 * the only path that lets the base DischargeEffects run, and the static fields it sets let the
 * blast and death hooks credit hits and kills to it.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using KinematicCharacterController;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Items;
using UnityEngine;
using UnityEngine.Networking;

namespace SpurRework
{
    public static class SpurPatches
    {
        /// <summary>
        /// Shared by the launch's forced unground and the landing check, so the use counter is not
        /// reset on the ticks right after a launch while the motor may still report grounded.
        /// </summary>
        private const float LandingGraceTime = 0.1f;

        /// <summary>
        /// The static fields below hold values only around one call. dischargeAllowed,
        /// firingBehavior and the blast counters live inside Discharge, and fallReductionTarget
        /// lives inside the ground-hit handler. The hooks read them to tell that call's effects
        /// from all others.
        /// </summary>
        private static bool dischargeAllowed;
        private static JumpDamageStrikeBodyBehavior firingBehavior;
        private static int lastBlastHits;
        private static int blastKills;
        private static CharacterBody fallReductionTarget;

        // Full charge move speed / jump power: the configured base plus a per-stack percent
        // for every extra stack of the item.
        private static float FullChargeBonus(CharacterBody body, float baseValue, float perStack)
        {
            // With base 50, per stack 10 and 3 stacks this gives (50 + 20) / 100 = 0.7. No
            // inventory or no stacks gives 0.
            int stacks = body.inventory ? body.inventory.GetItemCountEffective(DLC3Content.Items.JumpDamageStrike) : 0;
            return stacks <= 0 ? 0f : (baseValue + perStack * (stacks - 1)) / 100f;
        }

        /// <summary>
        /// Spreads the full-charge bonus over the 100-point charge cap, so 0.7 becomes 0.007 per
        /// charge point.
        /// </summary>
        public static float MoveSpeedPerCharge(CharacterBody body)
        {
            return FullChargeBonus(body,
                SpurReworkPlugin.MoveSpeedBase.Value, SpurReworkPlugin.MoveSpeedPerStack.Value) / 100f;
        }

        /// <summary>
        /// Same scaling as MoveSpeedPerCharge, but from the jump settings.
        /// </summary>
        public static float JumpPowerPerCharge(CharacterBody body)
        {
            return FullChargeBonus(body,
                SpurReworkPlugin.JumpBase.Value, SpurReworkPlugin.JumpPerStack.Value) / 100f;
        }

        [HarmonyPatch(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats))]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> RecalculateStatsTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // Each read of the item's per-charge values in RecalculateStats is swapped for a call
            // on the body being recalculated. Argument 0 is that CharacterBody, since
            // RecalculateStats is an instance method.
            var moveField = AccessTools.Field(typeof(JumpDamageStrikeBodyBehavior), nameof(JumpDamageStrikeBodyBehavior.MoveSpeedVelocityPerCharge));
            var jumpField = AccessTools.Field(typeof(JumpDamageStrikeBodyBehavior), nameof(JumpDamageStrikeBodyBehavior.JumpVelocityPerCharge));
            var moveMethod = AccessTools.Method(typeof(SpurPatches), nameof(MoveSpeedPerCharge));
            var jumpMethod = AccessTools.Method(typeof(SpurPatches), nameof(JumpPowerPerCharge));
            var movePatched = false;
            var jumpPatched = false;

            foreach (var instruction in instructions)
            {
                MethodInfo replacement = null;

                if (instruction.LoadsField(moveField))
                {
                    replacement = moveMethod;
                    movePatched = true;
                }
                else if (instruction.LoadsField(jumpField))
                {
                    replacement = jumpMethod;
                    jumpPatched = true;
                }

                if (replacement == null)
                {
                    yield return instruction;
                    continue;
                }

                // The new load keeps any labels and try/catch blocks of the field load.
                yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
                yield return new CodeInstruction(OpCodes.Call, replacement);
            }

            // If either field is not found, the instructions still pass through unchanged, and the
            // gap is only logged.
            if (!movePatched || !jumpPatched)
            {
                SpurReworkPlugin.Log.LogError("RecalculateStats patch incomplete " +
                    $"(move speed: {movePatched}, jump: {jumpPatched}). " +
                    "A game update probably changed the Spur code.");
            }
        }

        [HarmonyPatch(typeof(JumpDamageStrikeBodyBehavior), nameof(JumpDamageStrikeBodyBehavior.FixedUpdate))]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> FixedUpdateTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var positionGetter = AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.position));
            var replacement = AccessTools.Method(typeof(SpurPatches), nameof(SimulatedPosition));
            var isChargingField = AccessTools.Field(typeof(JumpDamageStrikeBodyBehavior), nameof(JumpDamageStrikeBodyBehavior.isCharging));
            var chargingFilter = AccessTools.Method(typeof(SpurPatches), nameof(FilterCharging));
            var patched = false;
            var filterPatched = false;

            foreach (var instruction in instructions)
            {
                // Only the first position read is replaced. The transform is already on the stack,
                // so the static call takes it as its argument and leaves a Vector3 just as the
                // getter did.
                if (!patched && instruction.Calls(positionGetter))
                {
                    // Keeps any labels or try/catch data on the original instruction
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    patched = true;
                }
                else if (!filterPatched && instruction.StoresField(isChargingField))
                {
                    // Just before the flag is written. Taking the labels over sends any
                    // branch that jumps to the store through the filter too.
                    yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction);
                    // The stack holds the target object and the new flag value. Pushing this and
                    // calling FilterCharging replaces the value with the filtered one, so the
                    // store still writes a bool into the same object.
                    yield return new CodeInstruction(OpCodes.Call, chargingFilter);
                    filterPatched = true;
                }

                yield return instruction;
            }

            if (!patched)
            {
                SpurReworkPlugin.Log.LogError("Charge rate fix not applied. A game update probably changed the Spur code.");
            }

            if (!filterPatched)
            {
                SpurReworkPlugin.Log.LogError("Sprint-only charging in combat not applied. A game update probably changed the Spur code.");
            }
        }

        // While in combat, charging only goes on when sprinting.
        public static bool FilterCharging(bool charging, JumpDamageStrikeBodyBehavior behavior)
        {
            // A false value passes straight through, so the filter can only stop charging, never
            // start it.
            if (!charging)
            {
                return false;
            }

            var body = behavior.body;
            // Outside combat, or while sprinting, the game's own decision stands.
            return !body.HasBuff(SpurBuffs.InCombat) || body.isSprinting;
        }

        // The motor's transient position where the body has a motor, else the transform's.
        public static Vector3 SimulatedPosition(Transform transform)
        {
            var motor = transform.GetComponent<KinematicCharacterMotor>();
            return motor ? motor.TransientPosition : transform.position;
        }

        [HarmonyPatch(typeof(JumpDamageStrikeBodyBehavior), "UpdateCharge")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> UpdateChargeTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var moveSpeedGetter = AccessTools.PropertyGetter(typeof(CharacterBody), nameof(CharacterBody.moveSpeed));
            var scale = AccessTools.Method(typeof(SpurPatches), nameof(ScaleChargeGain));
            var patched = false;

            foreach (var instruction in instructions)
            {
                // The original instruction is emitted first, so the moveSpeed value is already on
                // the stack when ScaleChargeGain is called with it and the behavior. Only the
                // first moveSpeed read is scaled.
                yield return instruction;

                if (patched || !instruction.Calls(moveSpeedGetter))
                {
                    continue;
                }

                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Call, scale);
                patched = true;
            }

            if (!patched)
            {
                SpurReworkPlugin.Log.LogError("Charge speed patch not applied. A game update probably changed the Spur code.");
            }
        }

        public static float ScaleChargeGain(float moveSpeed, JumpDamageStrikeBodyBehavior behavior)
        {
            var speed = SpurReworkPlugin.ChargeSpeed.Value;
            var body = behavior.body;

            if (body && body.HasBuff(SpurBuffs.Charged))
            {
                speed *= 1f + SpurReworkPlugin.ChargedChargeSpeed.Value / 100f;
            }

            // For example, move speed 7 with ChargeSpeed 1.5 and ChargedChargeSpeed 50 while
            // Charged gives 7 × 1.5 × 1.5 = 15.75.
            return moveSpeed * speed;
        }

        // Adds fractional charge, carrying the remainder, up to a cap of 100.
        private static void AddCharge(JumpDamageStrikeBodyBehavior behavior, float amount)
        {
            var body = behavior.body;
            // Zero or negative amounts, and behaviors without a body, change nothing.
            if (!body || amount <= 0f)
            {
                return;
            }

            var state = spurStates.GetOrCreateValue(behavior);
            var current = body.GetBuffCount(DLC3Content.Buffs.JumpDamageStrikeCharge);

            // At the cap the remainder is dropped.
            if (current >= 100)
            {
                state.chargeRemainder = 0f;
                return;
            }

            // Example: a remainder of 0.4 plus 1.7 gives 2.1, so 2 points are added and 0.1 is
            // kept. From 99 the count is clamped to 100, and the extra point is lost.
            state.chargeRemainder += amount;
            var whole = Mathf.FloorToInt(state.chargeRemainder);
            if (whole > 0)
            {
                state.chargeRemainder -= whole;
                body.SetBuffCount(DLC3Content.Buffs.JumpDamageStrikeCharge.buffIndex,
                    Mathf.Min(100, current + whole));
            }
        }

        // Server-side damage and death hooks.
        public static void Init()
        {
            // Each call adds the handlers again, so this runs once.
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
            GlobalEventManager.onCharacterDeathServer += OnCharacterDeath;
        }

        // Using a combat skill marks the body as in combat, unless it is Charged.
        [HarmonyPatch(typeof(CharacterBody), nameof(CharacterBody.OnSkillActivated))]
        [HarmonyPostfix]
        private static void OnSkillActivatedPostfix(CharacterBody __instance, GenericSkill skill)
        {
            // Only the server records combat time, and UpdateCombatServer turns it into the
            // InCombat marker.
            if (!NetworkServer.active || !skill || !skill.isCombatSkill || __instance.HasBuff(SpurBuffs.Charged))
            {
                return;
            }

            var behavior = __instance.GetComponent<JumpDamageStrikeBodyBehavior>();
            if (behavior && behavior.enabled)
            {
                spurStates.GetOrCreateValue(behavior).lastCombatTime = Time.fixedTime;
            }
        }

        private static void OnCharacterDeath(DamageReport report)
        {
            var attackerBody = report.attackerBody;
            // Nothing happens unless the quality rework is active. Kills with no attacker body and
            // kills of one's own team are ignored.
            if (!SpurReworkPlugin.QualityReworkActive || !attackerBody
                || report.victimTeamIndex == report.attackerTeamIndex)
            {
                return;
            }

            // Kills by the blast being fired are counted for Discharge to pay out.
            if (firingBehavior && attackerBody == firingBehavior.body)
            {
                // The early return keeps a blast kill from also counting as a Charged kill below,
                // since Discharge pays it out instead.
                blastKills++;
                return;
            }

            if (!attackerBody.HasBuff(SpurBuffs.Charged))
            {
                return;
            }

            // Kills while Charged add charge to the attacker's own Spur.
            var behavior = attackerBody.GetComponent<JumpDamageStrikeBodyBehavior>();
            if (behavior && behavior.enabled && QualityCompat.HasQualitySpur(attackerBody))
            {
                // ChargePerKill may be fractional; AddCharge carries the remainder.
                AddCharge(behavior, QualityCompat.ChargePerKill(attackerBody));
            }
        }

        private static void OnServerDamageDealt(DamageReport report)
        {
            // Only real damage to a Spur holder counts as danger; fall damage doesn't.
            var victimBody = report.victimBody;
            var damageInfo = report.damageInfo;
            if (!victimBody || !victimBody.inventory
                || victimBody.inventory.GetItemCountEffective(DLC3Content.Items.JumpDamageStrike) <= 0)
            {
                return;
            }

            // Counts positive damage that is not the second half of delayed damage, and only the
            // first hit of such a second half, so a delayed second half refreshes the danger time
            // once. Fall damage never counts.
            if (!((report.damageDealt > 0f && !damageInfo.delayedDamageSecondHalf)
                    || damageInfo.firstHitOfDelayedDamageSecondHalf)
                || (damageInfo.damageType.damageType & DamageType.FallDamage) != 0)
            {
                return;
            }

            // A Charged body isn't put in danger.
            if (victimBody.HasBuff(SpurBuffs.Charged))
            {
                return;
            }

            var behavior = victimBody.GetComponent<JumpDamageStrikeBodyBehavior>();
            if (behavior)
            {
                // UpdateCombatServer compares this time against DangerDuration to decide whether
                // to drain charge.
                spurStates.GetOrCreateValue(behavior).lastHurtTime = Time.fixedTime;
            }
        }

        // Only writes the marker buff when its state changes.
        private static void SetMarker(CharacterBody body, BuffDef buff, bool active)
        {
            // Skips setting a buff count that is already right.
            if (body.HasBuff(buff) != active)
            {
                body.SetBuffCount(buff.buffIndex, active ? 1 : 0);
            }
        }

        // Server only: sets the combat and danger markers and drains charge while in danger.
        private static void UpdateCombatServer(CharacterBody body, SpurState state)
        {
            // While Charged, neither marker applies and no drain accrues.
            if (body.HasBuff(SpurBuffs.Charged))
            {
                SetMarker(body, SpurBuffs.InCombat, false);
                SetMarker(body, SpurBuffs.ChargeDrain, false);
                state.drainTimer = 0f;
                return;
            }

            // Combat lasts CombatDuration seconds after the last combat skill, and only when
            // charge blocking is enabled.
            var combat = SpurReworkPlugin.EnableChargeBlock.Value
                && Time.fixedTime - state.lastCombatTime < SpurReworkPlugin.CombatDuration.Value;
            SetMarker(body, SpurBuffs.InCombat, combat);

            var rate = SpurReworkPlugin.DangerDrainPerSecond.Value;
            // Danger lasts DangerDuration seconds after the last qualifying hit.
            var draining = SpurReworkPlugin.ChargeDrainActive
                && Time.fixedTime - state.lastHurtTime < SpurReworkPlugin.DangerDuration.Value;
            SetMarker(body, SpurBuffs.ChargeDrain, draining);

            if (!draining)
            {
                state.drainTimer = 0f;
                return;
            }

            // Example: 2 points per second at a 0.02 s step adds 0.04 a tick, so one point is owed
            // every 25 ticks.
            state.drainTimer += Time.fixedDeltaTime * rate;
            if (state.drainTimer < 1f)
            {
                return;
            }

            // More than one point can be owed at once.
            var owed = (int)state.drainTimer;
            // The fraction is kept for later ticks. When charge is already 0, the owed points are
            // discarded.
            state.drainTimer -= owed;
            var current = body.GetBuffCount(DLC3Content.Buffs.JumpDamageStrikeCharge);
            if (current > 0)
            {
                body.SetBuffCount(DLC3Content.Buffs.JumpDamageStrikeCharge.buffIndex,
                    Mathf.Max(0, current - owed));
            }
        }

        // Clears the markers and the fall protection when the behavior is disabled.
        [HarmonyPatch(typeof(JumpDamageStrikeBodyBehavior), nameof(JumpDamageStrikeBodyBehavior.OnDisable))]
        [HarmonyPostfix]
        private static void OnDisablePostfix(JumpDamageStrikeBodyBehavior __instance)
        {
            var body = __instance.body;
            // Marker buffs are only written on the server, while the fall protection flag is
            // cleared on any side that holds state.
            if (NetworkServer.active && body)
            {
                body.SetBuffCount(SpurBuffs.InCombat.buffIndex, 0);
                body.SetBuffCount(SpurBuffs.ChargeDrain.buffIndex, 0);
            }

            // TryGetValue avoids creating state for a behavior that never had any.
            if (spurStates.TryGetValue(__instance, out var state))
            {
                state.fallProtected = false;
            }
        }

        // With the quality rework active, the blast fired by Discharge deals 400% damage
        // plus 280% for every extra stack.
        [HarmonyPatch(typeof(BlastAttack), nameof(BlastAttack.Fire))]
        [HarmonyPrefix]
        private static void BlastFirePrefix(BlastAttack __instance)
        {
            // Only the blast fired inside Discharge from the firing behavior's object is changed;
            // other blasts keep their damage.
            if (!firingBehavior || !SpurReworkPlugin.QualityReworkActive
                || __instance.attacker != firingBehavior.gameObject)
            {
                return;
            }

            var body = firingBehavior.body;
            var stack = firingBehavior.stack;
            // Example: body damage 12 with 2 stacks gives 12 × 6.8 = 81.6.
            __instance.baseDamage = body.damage * (4f + 2.8f * (stack - 1));
        }

        [HarmonyPatch(typeof(BlastAttack), nameof(BlastAttack.Fire))]
        [HarmonyPostfix]
        private static void BlastFirePostfix(BlastAttack __instance, BlastAttack.Result __result)
        {
            if (firingBehavior && __instance.attacker == firingBehavior.gameObject)
            {
                // Discharge reads this right after DischargeEffects returns, to pay charge per
                // hit.
                lastBlastHits = __result.hitCount;
            }
        }

        // A body protected by a full-charge discharge is marked while the ground-hit handler
        // runs, so only the fall damage it sends to that body gets reduced.
        [HarmonyPatch(typeof(GlobalEventManager), nameof(GlobalEventManager.OnCharacterHitGroundServer))]
        [HarmonyPrefix]
        private static void HitGroundPrefix(CharacterBody characterBody, out SpurState __state)
        {
            // __state hands the protected state to the finalizer; null means this landing was not
            // protected.
            __state = null;
            var behavior = characterBody
                ? characterBody.GetComponent<JumpDamageStrikeBodyBehavior>() : null;
            if (behavior && spurStates.TryGetValue(behavior, out var state) && state.fallProtected)
            {
                __state = state;
                // TakeDamagePrefix reads this static target while the handler runs.
                fallReductionTarget = characterBody;
            }
        }

        // Runs however the handler ends: the protection is spent and the target cleared.
        [HarmonyPatch(typeof(GlobalEventManager), nameof(GlobalEventManager.OnCharacterHitGroundServer))]
        [HarmonyFinalizer]
        private static void HitGroundFinalizer(SpurState __state)
        {
            if (__state != null)
            {
                // The protection covers one landing, whether or not fall damage was dealt.
                __state.fallProtected = false;
            }
            fallReductionTarget = null;
        }

        [HarmonyPatch(typeof(HealthComponent), nameof(HealthComponent.TakeDamage))]
        [HarmonyPrefix]
        private static void TakeDamagePrefix(HealthComponent __instance, DamageInfo damageInfo)
        {
            // Only fall damage to the marked body, during the ground-hit handler, is reduced.
            if (fallReductionTarget && __instance.body == fallReductionTarget
                && damageInfo != null && (damageInfo.damageType.damageType & DamageType.FallDamage) != 0)
            {
                // Example: a reduction of 60 keeps 40% of the damage. Clamp01 turns settings above
                // 100 into no damage and settings below 0 into full damage.
                damageInfo.damage *= 1f - Mathf.Clamp01(SpurReworkPlugin.FallDamageReduction.Value / 100f);
            }
        }

        // The base discharge only runs when Discharge calls it.
        [HarmonyPatch(typeof(JumpDamageStrikeBodyBehavior), nameof(JumpDamageStrikeBodyBehavior.DischargeEffects))]
        [HarmonyPrefix]
        private static bool DischargeEffectsPrefix()
        {
            // Returning false skips the original method, so the game's own calls to
            // DischargeEffects do nothing.
            return dischargeAllowed;
        }

        // Runs after the base update: the server tracks combat, and the owning side fires a
        // discharge on a blast press while jump is held with at least 25 charge.
        [HarmonyPatch(typeof(JumpDamageStrikeBodyBehavior), nameof(JumpDamageStrikeBodyBehavior.FixedUpdate))]
        [HarmonyPostfix]
        private static void FixedUpdatePostfix(JumpDamageStrikeBodyBehavior __instance)
        {
            var body = __instance.GetComponent<CharacterBody>();
            if (!body)
            {
                return;
            }

            // A fresh state is created the first time each behavior is seen.
            var state = spurStates.GetOrCreateValue(__instance);

            if (NetworkServer.active)
            {
                UpdateCombatServer(body, state);
            }

            // Input is read only where this side controls the body, so on a server, bodies driven
            // by remote clients stop here.
            if (!body.hasEffectiveAuthority || !body.inputBank)
            {
                return;
            }

            var customKeys = SpurReworkPlugin.UseCustomKeys.Value;

            // Custom keys only count for a local player who controls the camera and has
            // no UI focused.
            var hasControl = !customKeys || LocalPlayerHasControl(body);

            // Without custom keys, the body's interact and jump inputs are used.
            var blastDown = hasControl
                && (customKeys ? Input.GetKey(SpurReworkPlugin.BlastKey.Value.MainKey) : body.inputBank.interact.down);
            var jumpDown  = hasControl
                && (customKeys ? Input.GetKey(SpurReworkPlugin.JumpKey.Value.MainKey)  : body.inputBank.jump.down);

            // Groundedness straight off the motor.
            var grounded = !body.characterMotor || body.characterMotor.isGrounded;
            // The use count resets only after the body has stayed grounded past LandingGraceTime
            // since the last use, so the launch tick itself does not clear it.
            if (grounded)
            {
                state.airTime = 0f;
                if (Time.fixedTime - state.lastUseTime > LandingGraceTime)
                {
                    state.usesSinceGrounded = 0;
                }
            }
            else
            {
                state.airTime += Time.fixedDeltaTime;
            }

            // Fires only on the tick the blast key goes down. The previous state is saved before
            // the checks below, so holding the key never fires again.
            var blastStart = blastDown && !state.blastKeyWasDown;
            state.blastKeyWasDown = blastDown;

            // 25 charge is the minimum here, the same threshold Discharge uses for Charged.
            if (!blastStart || !jumpDown || body.GetBuffCount(DLC3Content.Buffs.JumpDamageStrikeCharge) < 25)
            {
                return;
            }

            if (!grounded && !CanUseInAir(body, state))
            {
                return;
            }

            // With the interact key, an interactable in view takes the press instead.
            if (!customKeys && SpurReworkPlugin.BlockWhenInteractableInView.Value)
            {
                if (!state.interactionDriver)
                {
                    // Cached, so GetComponent runs only until a driver is found.
                    state.interactionDriver = body.GetComponent<InteractionDriver>();
                }
                if (state.interactionDriver && state.interactionDriver.currentInteractable)
                {
                    return;
                }
            }

            // Counted before launching so the next air check sees this use.
            state.usesSinceGrounded++;
            state.lastUseTime = Time.fixedTime;

            // The launch runs on the owning side, so a client moves at once without waiting for
            // the server.
            LaunchUpward(body);

            if (NetworkServer.active)
            {
                Discharge(__instance);
                return;
            }

            // A client asks the server, which looks up the body by netId and runs Discharge.
            new RequestDischargeMessage(body.netId).Send(NetworkDestination.Server);
        }

        private static bool CanUseInAir(CharacterBody body, SpurState state)
        {
            if (SpurReworkPlugin.UsableInAir.Value)
            {
                return true;
            }

            // The quality item's air-use count applies when that mod is loaded.
            var airUses = SpurReworkPlugin.QualityLoaded ? QualityCompat.AirUses(body) : 0;
            if (airUses <= 0)
            {
                // Without quality air uses, one use is allowed only within GroundBuffer seconds of
                // leaving the ground. For example, with a buffer of 0.2, a press 0.15 s after
                // walking off a ledge works once.
                return state.usesSinceGrounded == 0 && state.airTime <= SpurReworkPlugin.GroundBuffer.Value;
            }

            // Otherwise the quality count caps uses per airtime; 2 air uses allow two presses
            // before landing.
            return state.usesSinceGrounded < airUses;
        }

        private static bool LocalPlayerHasControl(CharacterBody body)
        {
            var master = body.master;
            var pcmc = master ? master.playerCharacterMasterController : null;
            var networkUser = pcmc ? pcmc.networkUser : null;
            var localUser = networkUser ? networkUser.localUser : null;
            // Any missing link in the chain gives false, so bodies without a local player never
            // read the custom keys.
            return localUser != null && !localUser.isUIFocused
                && networkUser.cameraRigController && networkUser.cameraRigController.isControlAllowed;
        }

        // Raises the upward velocity to at least the scaled jump power, keeping a higher
        // existing one, and lifts the motor off the ground for the grace time.
        private static void LaunchUpward(CharacterBody body)
        {
            var motor = body.characterMotor;
            var multiplier = SpurReworkPlugin.LaunchMultiplier.Value;
            if (!motor || multiplier <= 0f)
            {
                return;
            }

            var velocity = motor.velocity;
            // Example: jump power 15, multiplier 1.5 and penalty 1 give 22.5, while an existing
            // upward speed of 30 is kept.
            velocity.y = Mathf.Max(velocity.y, body.jumpPower * multiplier * motor.jumpPowerPenaltyCoefficient);
            motor.velocity = velocity;

            // Keeps the motor from snapping back to the ground during the launch ticks.
            motor.Motor.ForceUnground(LandingGraceTime);
        }

        // Grants the Charged buff for the configured duration and clears combat and danger.
        // Returns whether it was granted.
        private static bool GrantCharged(JumpDamageStrikeBodyBehavior behavior, CharacterBody body)
        {
            // Example: 4 seconds plus 1 per stack with 3 stacks gives 6 seconds.
            var duration = SpurReworkPlugin.ChargedDuration.Value
                + SpurReworkPlugin.ChargedDurationPerStack.Value * (behavior.stack - 1);
            if (!SpurReworkPlugin.EnableCharged.Value || duration <= 0f)
            {
                return false;
            }

            body.AddTimedBuff(SpurBuffs.Charged, duration);
            var state = spurStates.GetOrCreateValue(behavior);
            // Negative infinity makes both elapsed times infinite, so combat and danger end at
            // once, and the markers are cleared now rather than on the next tick.
            state.lastHurtTime = float.NegativeInfinity;
            state.lastCombatTime = float.NegativeInfinity;
            state.drainTimer = 0f;
            SetMarker(body, SpurBuffs.InCombat, false);
            SetMarker(body, SpurBuffs.ChargeDrain, false);
            return true;
        }

        /// <summary>
        /// Runs on the server only: directly from a host's FixedUpdatePostfix, or from
        /// RequestDischargeMessage for a client.
        /// </summary>
        public static void Discharge(JumpDamageStrikeBodyBehavior behavior)
        {
            var body = behavior.GetComponent<CharacterBody>();
            // Read before DischargeEffects, so the checks below use the count from before the
            // blast.
            var chargeCount = body.GetBuffCount(DLC3Content.Buffs.JumpDamageStrikeCharge);
            // These must be set before DischargeEffects: the prefix lets it run, and the blast and
            // death hooks credit hits and kills to firingBehavior.
            dischargeAllowed = true;
            firingBehavior = behavior;
            lastBlastHits = 0;
            blastKills = 0;

            try
            {
                behavior.DischargeEffects();
                // Cleared right after the blast, so deaths from here on are not counted as blast
                // kills.
                firingBehavior = null;

                if (SpurReworkPlugin.QualityLoaded)
                {
                    QualityCompat.ApplyChargeCost(body, chargeCount);
                }

                // Below 25 the blast still runs, but no Charged, charge gain or fall protection
                // follows.
                if (chargeCount >= 25)
                {
                    var fullCharged = GrantCharged(behavior, body);

                    // With the quality rework, every blast hit adds charge, and blast kills
                    // do too when Charged was granted.
                    if (SpurReworkPlugin.QualityReworkActive && QualityCompat.HasQualitySpur(body))
                    {
                        // Example: 2 per hit over 3 hits, plus 5 per kill over 2 kills, gives 6 +
                        // 10 = 16 charge.
                        var gain = QualityCompat.ChargePerBlastHit(body) * lastBlastHits;
                        if (fullCharged)
                        {
                            gain += QualityCompat.ChargePerKill(body) * blastKills;
                        }
                        AddCharge(behavior, gain);
                    }

                    // Protection is set only when it can matter: a reduction above zero and a
                    // multiplier above zero, since LaunchUpward does nothing otherwise.
                    if (SpurReworkPlugin.FallDamageReduction.Value > 0f
                        && SpurReworkPlugin.LaunchMultiplier.Value > 0f)
                    {
                        spurStates.GetOrCreateValue(behavior).fallProtected = true;
                    }
                }
            }
            finally
            {
                // Reset even if the blast throws, so later DischargeEffects calls stay blocked and
                // no stale firer is credited.
                dischargeAllowed = false;
                firingBehavior = null;
            }
        }

        /// <summary>
        /// Holds one SpurState per behavior without keeping collected behaviors alive;
        /// GetOrCreateValue makes a default state on first use.
        /// </summary>
        private static readonly ConditionalWeakTable<JumpDamageStrikeBodyBehavior, SpurState> spurStates =
            new ConditionalWeakTable<JumpDamageStrikeBodyBehavior, SpurState>();

        /// <summary>
        /// Per-behavior bookkeeping shared by the server hooks and the owning side's input
        /// handling.
        /// </summary>
        private class SpurState
        {
            /// <summary>
            /// Fractional drain owed but not yet taken as a whole charge point, carried between
            /// ticks.
            /// </summary>
            public float drainTimer;
            /// <summary>
            /// Fractional charge not yet added as a whole point.
            /// </summary>
            public float chargeRemainder;
            /// <summary>
            /// Set by a Discharge with at least 25 charge; spent on the next ground hit, or cleared
            /// when the behavior is disabled.
            /// </summary>
            public bool fallProtected;
            public bool blastKeyWasDown;
            public InteractionDriver interactionDriver;
            public float airTime;
            public int usesSinceGrounded;
            /// <summary>
            /// These times start at negative infinity, so no duration check passes before the event
            /// first happens.
            /// </summary>
            public float lastHurtTime = float.NegativeInfinity;
            public float lastCombatTime = float.NegativeInfinity;
            public float lastUseTime = float.NegativeInfinity;
        }
    }
}
