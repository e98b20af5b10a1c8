/*
 * Sets up the shared game and gives the tests one helper per player action. GameFixture runs once
 * for the "Game" collection. It starts from a fresh settings file, lists ItemQualities and Risk of
 * Options as loaded plug-ins, loads the plug-in and the game, and keeps everything printed
 * meanwhile in LoadLog. The Game helpers spawn bodies, give the Spur, set charge, press keys and
 * advance the shared Time loop, so every result is read after a known number of 1/60 s steps. Set
 * returns a handle whose Dispose restores the setting, so a change made inside a using block is
 * undone before the next test.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ItemQualities;
using RoR2;
using UnityEngine;
using Xunit;

namespace SpurRework.Tests
{
    // Loads the plug-in once, as the example does, with ItemQualities and Risk of Options present.
    public class GameFixture
    {
        /// <summary>
        /// The plug-in's settings file. The fixture deletes it, and the first test reads it back.
        /// </summary>
        public static readonly string ConfigPath = Path.Combine(Paths.ConfigPath, SpurReworkPlugin.GUID + ".cfg");
        public readonly string LoadLog;

        public GameFixture()
        {
            // Removing an earlier file makes the plug-in write every setting afresh with its
            // defaults. The tests build their expected numbers from those defaults.
            if (File.Exists(ConfigPath)) { File.Delete(ConfigPath); }
            // Both entries are registered before LoadPlugin, so they are already listed when the
            // plug-in loads.
            Chainloader.PluginInfos[SpurReworkPlugin.ItemQualitiesGUID] = new PluginInfo();
            Chainloader.PluginInfos[SpurReworkPlugin.RiskOfOptionsGUID] = new PluginInfo();
            var console = Console.Out;
            var log = new StringWriter();
            // Output is captured only around loading. The finally block puts the console back even
            // if loading throws.
            Console.SetOut(log);
            try
            {
                Chainloader.LoadPlugin(typeof(SpurReworkPlugin));
                RoR2Application.Load();
            }
            finally { Console.SetOut(console); }
            LoadLog = log.ToString();
        }
    }

    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture> { }

    // The host's part in the tests: bodies far apart, so that no blast reaches another test's.
    public static class Game
    {
        /// <summary>
        /// Counts the bodies spawned so far, so each new body lands 1000 units further along x than
        /// the last.
        /// </summary>
        private static int spawned;

        public static CharacterBody Spawn(TeamIndex team = TeamIndex.Player) =>
            BodyPrefab.Spawn(team, new Vector3(1000f * ++spawned, 0f, 0f));

        public static CharacterBody Player(int stacks = 1)
        {
            var body = Spawn();
            body.inventory.GiveItem(DLC3Content.Items.JumpDamageStrike, stacks);
            return body;
        }

        public static CharacterBody QualityPlayer(QualityTier tier, int stacks = 1)
        {
            var body = Spawn();
            ItemQualitiesContent.ItemQualityGroups.JumpDamageStrike.GiveItem(body.inventory, tier, stacks);
            return body;
        }

        /// <summary>
        /// The enemy is placed 3 units along x from the given body, and the tests expect the blast
        /// to reach it there.
        /// </summary>
        public static CharacterBody Enemy(CharacterBody near) =>
            BodyPrefab.Spawn(TeamIndex.Monster, near.transform.position + new Vector3(3f, 0f, 0f));

        public static int Charge(CharacterBody body) => body.GetBuffCount(DLC3Content.Buffs.JumpDamageStrikeCharge);

        public static void SetCharge(CharacterBody body, int charge) =>
            body.SetBuffCount(DLC3Content.Buffs.JumpDamageStrikeCharge.buffIndex, charge);

        public static void Walk(CharacterBody body) => body.characterMotor.velocity = new Vector3(5f, 0f, 0f);

        public static GenericSkill Skill(CharacterBody body, bool combat)
        {
            var skill = body.gameObject.AddComponent<GenericSkill>();
            skill.isCombatSkill = combat;
            return skill;
        }

        public static void Hurt(CharacterBody body, GameObject attacker, DamageType type = DamageType.Generic) =>
            body.healthComponent.TakeDamage(new DamageInfo { damage = 1f, attacker = attacker, damageType = type });

        // Holds Jump and presses Interact for one step, then lets both go.
        public static void Press(CharacterBody body)
        {
            body.inputBank.jump.down = body.inputBank.interact.down = true;
            Time.Step();
            body.inputBank.jump.down = body.inputBank.interact.down = false;
            // The second step, with both keys up, lets a later Press count as a new press rather
            // than a held one.
            Time.Step();
        }

        // Leaves the ground upward at the given speed, as a jump does.
        public static void Launch(CharacterBody body, float upwardSpeed)
        {
            body.characterMotor.velocity = new Vector3(0f, upwardSpeed, 0f);
            // Ungrounding is forced so the body counts as in the air from the next step, which
            // Land and the air-use rules check.
            body.characterMotor.Motor.ForceUnground(0.1f);
        }

        // Steps until the body lands; returns the health it lost.
        public static float Land(CharacterBody body)
        {
            float health = body.healthComponent.health;
            // At least one step is always taken, even for a body already on the ground.
            do { Time.Step(); } while (!body.characterMotor.isGrounded);
            return health - body.healthComponent.health;
        }

        // Sets a setting as the settings page would; disposing puts it back.
        public static IDisposable Set<T>(ConfigEntry<T> entry, T value)
        {
            // The current value is captured when Set is called, so Dispose restores exactly what
            // was there before this change.
            var old = entry.Value;
            entry.Value = value;
            return new Restore(() => entry.Value = old);
        }

        private sealed class Restore(Action undo) : IDisposable
        {
            public void Dispose() => undo();
        }
    }
}
