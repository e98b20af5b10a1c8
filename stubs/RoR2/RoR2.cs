// Stand-in for the game (RoR2): bodies with buffs, stats, items, motor, health and input; the
// damage, death and landing events; the blast; content with blank icons; and the stand-in-only
// game load (RoR2Application.Load) and body prefab (BodyPrefab.Spawn).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using KinematicCharacterController;
using R2API;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum BuffIndex { None = -1 }

    public enum TeamIndex { None = -1, Neutral, Player, Monster }

    [Flags]
    public enum DamageType : uint { Generic = 0, FallDamage = 1 }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public static implicit operator DamageTypeCombo(DamageType damageType) => new DamageTypeCombo { damageType = damageType };
    }

    public class BuffDef : ScriptableObject
    {
        public Color buffColor;
        public bool canStack = true;
        public bool isDebuff;
        public Sprite iconSprite;
        public BuffIndex buffIndex = BuffIndex.None;
    }

    public class ItemDef : ScriptableObject { }

    public static class BuffCatalog
    {
        public static readonly List<BuffDef> buffDefs = new List<BuffDef>();
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef AttackSpeedOnCrit = RoR2Application.GameBuff("bdAttackSpeedOnCrit");
        }
    }

    public static class DLC3Content
    {
        public static class Buffs
        {
            public static readonly BuffDef JumpDamageStrikeCharge = RoR2Application.GameBuff("bdJumpDamageStrikeCharge");
        }

        public static class Items
        {
            public static readonly ItemDef JumpDamageStrike = new ItemDef { name = "JumpDamageStrike" };
        }
    }

    public static class RoR2Application
    {
        public static Action onLoad;

        internal static BuffDef GameBuff(string name) => new BuffDef
        {
            name = name,
            iconSprite = Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f))
        };

        // Stand-in only: the game load. The game's buffs and those added through R2API get their
        // index, then onLoad is raised.
        public static void Load()
        {
            BuffCatalog.buffDefs.Add(RoR2Content.Buffs.AttackSpeedOnCrit);
            BuffCatalog.buffDefs.Add(DLC3Content.Buffs.JumpDamageStrikeCharge);
            BuffCatalog.buffDefs.AddRange(ContentAddition.buffDefs);
            for (int i = 0; i < BuffCatalog.buffDefs.Count; i++) { BuffCatalog.buffDefs[i].buffIndex = (BuffIndex)i; }
            onLoad?.Invoke();
        }
    }

    public static class Language
    {
        internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        public static string GetString(string token) => strings.TryGetValue(token, out var text) ? text : token;
    }

    public class DamageInfo
    {
        public float damage;
        public GameObject attacker;
        public DamageTypeCombo damageType;
        public bool delayedDamageSecondHalf;
        public bool firstHitOfDelayedDamageSecondHalf;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly CharacterBody victimBody;
        public readonly CharacterBody attackerBody;
        public readonly TeamIndex victimTeamIndex;
        public readonly TeamIndex attackerTeamIndex;
        public readonly float damageDealt;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo;
            this.damageDealt = damageDealt;
            victimBody = victim.body;
            victimTeamIndex = victimBody.teamIndex;
            attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            attackerTeamIndex = attackerBody ? attackerBody.teamIndex : TeamIndex.None;
        }
    }

    public static class GlobalEventManager
    {
        // Landing faster than this hurts, more the faster it is.
        public const float SafeFallSpeed = 20f;

        public static Action<DamageReport> onServerDamageDealt;
        public static Action<DamageReport> onCharacterDeathServer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnCharacterHitGroundServer(CharacterBody characterBody, Vector3 impactVelocity)
        {
            float excess = -impactVelocity.y - SafeFallSpeed;
            if (excess <= 0f) { return; }
            var health = characterBody.healthComponent;
            health.TakeDamage(new DamageInfo
            {
                damage = health.fullHealth * excess / SafeFallSpeed,
                damageType = DamageType.FallDamage
            });
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float fullHealth = 100f;
        public float health = 100f;
        public CharacterBody body => GetComponent<CharacterBody>();
        public bool alive => health > 0f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (!alive) { return; }
            // This stub subtracts the damage exactly as given; RoR2's TakeDamage also applies
            // armor and other reductions and runs only on the server.
            health -= damageInfo.damage;
            var report = new DamageReport(damageInfo, this, damageInfo.damage);
            GlobalEventManager.onServerDamageDealt?.Invoke(report);
            if (!alive) { GlobalEventManager.onCharacterDeathServer?.Invoke(report); }
        }
    }

    public class BlastAttack
    {
        public struct Result
        {
            public int hitCount;
        }

        public GameObject attacker;
        public TeamIndex teamIndex;
        public Vector3 position;
        public float radius;
        public float baseDamage;

        // Hits every living body of another team within the radius.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Result Fire()
        {
            var result = new Result();
            foreach (var body in CharacterBody.instancesList.ToArray())
            {
                var health = body.healthComponent;
                // This stub deals the full baseDamage to every body in range; RoR2's BlastAttack
                // scales damage by its falloff model.
                if (body.teamIndex == teamIndex || !health.alive || (body.transform.position - position).magnitude > radius) { continue; }
                health.TakeDamage(new DamageInfo { damage = baseDamage, attacker = attacker });
                result.hitCount++;
            }
            return result;
        }
    }

    public struct ButtonState
    {
        public bool down;
    }

    public class InputBankTest : MonoBehaviour
    {
        public ButtonState interact;
        public ButtonState jump;
    }

    public class InteractionDriver : MonoBehaviour
    {
        public GameObject currentInteractable;
    }

    public class GenericSkill : MonoBehaviour
    {
        public bool isCombatSkill;
    }

    public class LocalUser
    {
        public bool isUIFocused;
    }

    public class CameraRigController : MonoBehaviour
    {
        public bool isControlAllowed = true;
    }

    public class NetworkUser : MonoBehaviour
    {
        public LocalUser localUser = new LocalUser();
        public CameraRigController cameraRigController => GetComponent<CameraRigController>();
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public NetworkUser networkUser => GetComponent<NetworkUser>();
    }

    public class CharacterMaster : MonoBehaviour
    {
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
    }

    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemDef, int> items = new Dictionary<ItemDef, int>();

        public int GetItemCountEffective(ItemDef itemDef) => items.TryGetValue(itemDef, out var count) ? count : 0;

        public void GiveItem(ItemDef itemDef, int count = 1)
        {
            items[itemDef] = Math.Max(0, GetItemCountEffective(itemDef) + count);
            GetComponent<CharacterBody>().OnInventoryChanged();
        }

        public void RemoveItem(ItemDef itemDef, int count = 1) => GiveItem(itemDef, -count);
    }

    public class CharacterMotor : MonoBehaviour
    {
        public const float Gravity = -30f;

        public Vector3 velocity;
        public bool isGrounded = true;
        public float jumpPowerPenaltyCoefficient = 1f;
        public KinematicCharacterMotor Motor => GetComponent<KinematicCharacterMotor>();

        // Moves the motor by the velocity, with gravity in the air; the ground is at height 0.
        private void FixedUpdate()
        {
            // This stub moves the body in a straight line over flat ground with no collisions;
            // RoR2's motor moves through KinematicCharacterMotor.
            var motor = Motor;
            motor.MustUngroundTime -= Time.fixedDeltaTime;
            if (motor.MustUngroundTime > 0f) { isGrounded = false; }
            if (isGrounded) { velocity.y = 0f; }
            else { velocity.y += Gravity * Time.fixedDeltaTime; }
            var position = motor.TransientPosition + velocity * Time.fixedDeltaTime;
            bool landed = !isGrounded && motor.MustUngroundTime <= 0f && position.y <= 0f;
            if (landed) { position.y = 0f; }
            motor.TransientPosition = position;
            if (!landed) { return; }
            var impactVelocity = velocity;
            velocity.y = 0f;
            isGrounded = true;
            if (NetworkServer.active)
            {
                GlobalEventManager.OnCharacterHitGroundServer(GetComponent<CharacterBody>(), impactVelocity);
            }
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        public const float sprintingSpeedMultiplier = 1.45f;
        internal static readonly List<CharacterBody> instancesList = new List<CharacterBody>();

        private readonly Dictionary<BuffIndex, int> buffs = new Dictionary<BuffIndex, int>();
        private readonly List<(BuffDef buff, float end)> timedBuffs = new List<(BuffDef, float)>();
        private bool sprinting;

        public float baseMoveSpeed = 7f;
        public float baseJumpPower = 15f;
        public float baseDamage = 12f;
        public float baseAttackSpeed = 1f;
        public TeamIndex teamIndex;
        public bool hasEffectiveAuthority = true;

        public NetworkInstanceId netId { get; private set; }
        public float moveSpeed { get; private set; }
        public float jumpPower { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }

        public Inventory inventory => GetComponent<Inventory>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public CharacterMaster master => GetComponent<CharacterMaster>();

        public bool isSprinting
        {
            get => sprinting;
            set { sprinting = value; RecalculateStats(); }
        }

        private void Awake()
        {
            netId = NetworkServer.Spawn(gameObject);
            instancesList.Add(this);
            RecalculateStats();
        }

        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;

        public int GetBuffCount(BuffDef buffDef) => buffs.TryGetValue(buffDef.buffIndex, out var count) ? count : 0;

        // A buff that the game load never indexed can't be set.
        public void SetBuffCount(BuffIndex buffType, int newCount)
        {
            if (buffType == BuffIndex.None) { return; }
            buffs[buffType] = newCount;
            RecalculateStats();
        }

        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (buffDef.buffIndex == BuffIndex.None) { return; }
            if (!buffDef.canStack) { timedBuffs.RemoveAll(timed => timed.buff == buffDef); }
            timedBuffs.Add((buffDef, Time.fixedTime + duration));
            SetBuffCount(buffDef.buffIndex, buffDef.canStack ? GetBuffCount(buffDef) + 1 : 1);
        }

        // Timed buffs run out.
        private void FixedUpdate()
        {
            foreach (var timed in timedBuffs.FindAll(timed => timed.end <= Time.fixedTime))
            {
                timedBuffs.Remove(timed);
                SetBuffCount(timed.buff.buffIndex, Math.Max(0, GetBuffCount(timed.buff) - 1));
            }
        }

        // Each point of the Spur's charge adds to move speed and jump power.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateStats()
        {
            // This stub derives stats only from base values, sprinting, the Spur's charge and
            // R2API's attack speed term; RoR2 also counts level, items and many buffs.
            int charge = GetBuffCount(DLC3Content.Buffs.JumpDamageStrikeCharge);
            moveSpeed = baseMoveSpeed * (1f + charge * RoR2.Items.JumpDamageStrikeBodyBehavior.MoveSpeedVelocityPerCharge)
                * (sprinting ? sprintingSpeedMultiplier : 1f);
            jumpPower = baseJumpPower * (1f + charge * RoR2.Items.JumpDamageStrikeBodyBehavior.JumpVelocityPerCharge);
            attackSpeed = baseAttackSpeed * (1f + RecalculateStatsAPI.Collect(this).attackSpeedMultAdd);
            damage = baseDamage;
        }

        // The mod's patch does the work; the game raises its own skill events here.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSkillActivated(GenericSkill skill) { }

        // Holding the Spur enables its behaviour with the stack count; losing it disables it.
        internal void OnInventoryChanged()
        {
            int stack = inventory.GetItemCountEffective(DLC3Content.Items.JumpDamageStrike);
            var behavior = GetComponent<RoR2.Items.JumpDamageStrikeBodyBehavior>();
            if (stack > 0 && !behavior) { behavior = gameObject.AddComponent<RoR2.Items.JumpDamageStrikeBodyBehavior>(); }
            if (behavior)
            {
                behavior.stack = stack;
                behavior.enabled = stack > 0;
            }
            RecalculateStats();
        }
    }

    // Stand-in only: the body prefab, with every part that the mod reaches.
    public static class BodyPrefab
    {
        public static CharacterBody Spawn(TeamIndex teamIndex, Vector3 position)
        {
            var bodyObject = new GameObject(teamIndex + "Body");
            bodyObject.transform.position = position;
            bodyObject.AddComponent<KinematicCharacterMotor>();
            bodyObject.AddComponent<CharacterMotor>();
            var body = bodyObject.AddComponent<CharacterBody>();
            body.teamIndex = teamIndex;
            foreach (var part in new[] { typeof(Inventory), typeof(HealthComponent), typeof(InputBankTest),
                typeof(InteractionDriver), typeof(CharacterMaster), typeof(PlayerCharacterMasterController),
                typeof(NetworkUser), typeof(CameraRigController) })
            {
                bodyObject.AddComponent(part);
            }
            return body;
        }
    }
}

namespace RoR2.Items
{
    public abstract class BaseItemBodyBehavior : MonoBehaviour
    {
        public CharacterBody body;
        public int stack;

        protected void Awake() => body = GetComponent<CharacterBody>();
    }

    // The Spur: moving builds charge, and jumping at full charge discharges it in a blast.
    public class JumpDamageStrikeBodyBehavior : BaseItemBodyBehavior
    {
        // The share of move speed and jump power that each point of charge adds.
        public static float MoveSpeedVelocityPerCharge = 0.005f;
        public static float JumpVelocityPerCharge = 0.005f;

        public bool isCharging;
        private Vector3 lastPosition;
        private float chargeProgress;

        private void OnEnable() => lastPosition = transform.position;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FixedUpdate()
        {
            Vector3 position = transform.position;
            isCharging = (position - lastPosition).magnitude > 0f;
            lastPosition = position;
            if (isCharging) { UpdateCharge(); }
            if (body.inputBank.jump.down && body.GetBuffCount(DLC3Content.Buffs.JumpDamageStrikeCharge) >= 100)
            {
                DischargeEffects();
            }
        }

        // Charge grows with move speed and time, up to 100.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateCharge()
        {
            chargeProgress += body.moveSpeed * Time.fixedDeltaTime;
            int whole = (int)chargeProgress;
            if (whole <= 0) { return; }
            chargeProgress -= whole;
            var charge = DLC3Content.Buffs.JumpDamageStrikeCharge;
            body.SetBuffCount(charge.buffIndex, Math.Min(100, body.GetBuffCount(charge) + whole));
        }

        // The blast grows with stacks and speed, and spends the charge.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DischargeEffects()
        {
            new BlastAttack
            {
                attacker = gameObject,
                teamIndex = body.teamIndex,
                position = transform.position,
                radius = 17f + 7.5f * (stack - 1),
                baseDamage = body.damage * (4f + 2.8f * (stack - 1)) * body.moveSpeed / body.baseMoveSpeed
            }.Fire();
            body.SetBuffCount(DLC3Content.Buffs.JumpDamageStrikeCharge.buffIndex, 0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDisable() => chargeProgress = 0f;
    }
}
