/*
 * Creates three non-stacking, non-debuff buffs and registers them with R2API. It also hooks stat
 * recalculation so that a body holding Static Charge gains attack speed from config. Charge Drain
 * gets its icon at once from an embedded PNG. The other two buffs, and Charge Drain when that PNG
 * fails, receive vanilla icons in a RoR2Application.onLoad callback. The three static fields are
 * null until Register runs.
 */
using System.IO;
using R2API;
using RoR2;
using UnityEngine;

namespace SpurRework
{
    /// <summary>
    /// Buffs created in code. Static Charge and In Combat borrow vanilla icons once the game has
    /// loaded; Charge Drain uses an icon embedded in the DLL.
    /// </summary>
    internal static class SpurBuffs
    {
        public static BuffDef Charged;
        public static BuffDef InCombat;
        public static BuffDef ChargeDrain;

        /// <summary>
        /// This must match the manifest resource name embedded in the assembly; otherwise the
        /// stream is null and an error is logged.
        /// </summary>
        private const string ChargeDrainIconResource = "SpurRework.ChargeDrain.png";

        public static void Register()
        {
            Charged = ScriptableObject.CreateInstance<BuffDef>();
            Charged.name = "bdSpurReworkStaticCharge";
            Charged.buffColor = new Color(0.25f, 0.8f, 1f);
            Charged.canStack = false;
            Charged.isDebuff = false;

            InCombat = ScriptableObject.CreateInstance<BuffDef>();
            InCombat.name = "bdSpurReworkInCombat";
            InCombat.buffColor = new Color(0.95f, 0.25f, 0.25f);
            InCombat.canStack = false;
            InCombat.isDebuff = false;

            ChargeDrain = ScriptableObject.CreateInstance<BuffDef>();
            ChargeDrain.name = "bdSpurReworkChargeDrain";
            ChargeDrain.buffColor = Color.white;
            ChargeDrain.canStack = false;
            ChargeDrain.isDebuff = false;
            ChargeDrain.iconSprite = LoadEmbeddedSprite(ChargeDrainIconResource);

            ContentAddition.AddBuffDef(Charged);
            ContentAddition.AddBuffDef(InCombat);
            ContentAddition.AddBuffDef(ChargeDrain);

            // The value is read on every recalculation, so config changes apply the next time
            // stats are recalculated. For example, 50 adds 0.5 to attackSpeedMultAdd.
            RecalculateStatsAPI.GetStatCoefficients += (body, args) =>
            {
                // The bonus depends only on whether the buff is present; the buff does not stack,
                // so there is at most one stack.
                if (body.HasBuff(Charged))
                {
                    args.attackSpeedMultAdd += SpurReworkPlugin.ChargedAttackSpeed.Value / 100f;
                }
            };

            // The vanilla buff icons are only available once the game has loaded.
            RoR2Application.onLoad += () =>
            {
                Charged.iconSprite = RoR2Content.Buffs.AttackSpeedOnCrit.iconSprite;
                InCombat.iconSprite = DLC3Content.Buffs.JumpDamageStrikeCharge.iconSprite;
                // ChargeDrain normally arrives with its icon set at Register time. Fall back to the
                // charge icon if the embedded icon could not be loaded.
                if (!ChargeDrain.iconSprite)
                {
                    ChargeDrain.iconSprite = DLC3Content.Buffs.JumpDamageStrikeCharge.iconSprite;
                }
            };
        }

        /// <summary>
        /// Reads the whole resource, decodes it as an image and wraps it in a center-pivoted
        /// sprite. It logs an error and returns null when the resource is missing or cannot be
        /// decoded.
        /// </summary>
        private static Sprite LoadEmbeddedSprite(string resourceName)
        {
            using (Stream resourceStream = typeof(SpurBuffs).Assembly.GetManifestResourceStream(resourceName))
            {
                if (resourceStream == null)
                {
                    SpurReworkPlugin.Log.LogError(
                        $"Icon resource {resourceName} is missing from the DLL.");
                    return null;
                }

                var bytes = new byte[resourceStream.Length];
                int offset = 0;
                // Read may return fewer bytes than requested, so the loop keeps reading until the
                // buffer is full or the stream returns 0. If the stream ends early, the remaining
                // bytes stay zero and decoding may fail.
                while (offset < bytes.Length)
                {
                    int read = resourceStream.Read(bytes, offset, bytes.Length - offset);
                    if (read <= 0) { break; }
                    offset += read;
                }

                // The texture is RGBA32 with no mipmaps; LoadImage replaces the 2x2 size with the
                // image's own size.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(texture, bytes))
                {
                    SpurReworkPlugin.Log.LogError(
                        $"Icon resource {resourceName} could not be read as an image.");
                    return null;
                }
                // Clamp keeps edge pixels from picking up colour from the opposite edge when the
                // icon is sampled.
                texture.wrapMode = TextureWrapMode.Clamp;
                return Sprite.Create(
                    texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f));
            }
        }
    }
}
