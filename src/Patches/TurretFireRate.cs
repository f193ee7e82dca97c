/*
 * Turret shots are made stronger by patching the game's turret shooting methods at load and
 * multiplying the power value they receive. Apply looks up each Shoot_* method by its exact
 * parameter types and patches each one on its own, so one failure does not stop the rest. It arms
 * the patch only if at least one method succeeds. Prefix then runs before every patched shot, and
 * Describe reports the state. Both read the static fields that Apply and Disable write, so nothing
 * is scaled until Apply has armed the patch.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace DSPQualitySystem.Patches
{
    // The turret fire rate bonus: a prefix on TurretComponent.Shoot_* scales the `power` argument by the
    // turret's quality fire-rate factor (see QualityData.TurretFireFactor), so the turret fires faster.
    // Harmony prefixes never swallow exceptions, so every handler is wrapped. Controlled by
    // QualityConfig.TurretFireRateBonus.
    internal static class TurretFireRate
    {
        private static readonly string[] MethodNames = new string[] { "Shoot_Gauss", "Shoot_Laser", "Shoot_Cannon", "Shoot_Plasma", "Shoot_Missile", "Shoot_LocalPlasma" };

        /// <summary>
        /// Becomes true only after at least one method is patched, and Disable sets it back to
        /// false.
        /// </summary>
        private static bool _armed;
        /// <summary>
        /// Holds the last reason passed to Disable, which Describe shows; it is null until Disable
        /// runs.
        /// </summary>
        private static string _reason;
        private static int _patched;
        /// <summary>
        /// _hits and _logged are handed by ref to PatchCommon.Effective and PatchCommon.Debug, which
        /// decide how they change.
        /// </summary>
        private static long _hits;
        private static int _logged;

        internal static bool Armed { get { return _armed; } }

        internal static void Apply(Harmony harmony)
        {
            try
            {
                if (QualityConfig.TurretFireRateBonus == null || !QualityConfig.TurretFireRateBonus.Value)
                {
                    Disable("turretFireRateBonus disabled by config");
                    return;
                }
                // Prefix is private, so NonPublic is required; a null result disables the whole
                // feature.
                var prefix = typeof(TurretFireRate).GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic);
                if (prefix == null)
                {
                    Disable("prefix method missing");
                    return;
                }
                // The last parameter is passed by ref, so MakeByRefType is needed for the
                // exact-signature lookup to match it.
                var sigA = new Type[] { typeof(PlanetFactory), typeof(PrefabDesc), typeof(int[]), typeof(float), typeof(long), typeof(CombatUpgradeData).MakeByRefType() };
                var sigB = new Type[] { typeof(PlanetFactory), typeof(EnemyData[]), typeof(PrefabDesc), typeof(int[]), typeof(float), typeof(long), typeof(CombatUpgradeData).MakeByRefType() };
                for (int i = 0; i < MethodNames.Length; i++)
                {
                    var name = MethodNames[i];
                    // Shoot_Missile gets sigB with seven types, and Shoot_Laser gets sigA with
                    // six.
                    Type[] sig = name == "Shoot_Plasma" || name == "Shoot_Missile" ? sigB : sigA;
                    // This returns null when no overload matches these types exactly; that method
                    // is then skipped with a one-time warning.
                    var target = typeof(TurretComponent).GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, sig, null);
                    if (target == null)
                    {
                        PatchCommon.WarnOnce("turret." + name, "TurretComponent." + name + " not found");
                        continue;
                    }
                    // Only successful patches are counted, so _patched can be smaller than
                    // MethodNames.Length.
                    try
                    {
                        harmony.Patch(target, prefix: new HarmonyMethod(prefix));
                        _patched++;
                    }
                    catch (Exception inner)
                    {
                        PatchCommon.WarnOnce("turret." + name + ".install", inner.ToString());
                    }
                }
                // If four of six methods patch, the feature arms and logs "4/6"; if none patch, it
                // stays off.
                if (_patched <= 0)
                {
                    Disable("no TurretComponent.Shoot_* method could be patched");
                    return;
                }
                _armed = true;
                PatchCommon.Info("[QSystem][turret] patch registered: TurretComponent.Shoot_* prefix=Prefix (power *= fire-rate factor) for " + _patched + "/" + MethodNames.Length + " methods");
                PatchCommon.Info("[QSystem][turret] armed: turret fire rate bonus (turretFireRateBonus=True)");
            }
            catch (Exception ex)
            {
                // Any unexpected failure leaves the game's normal fire rate in place.
                Disable(ex.ToString());
            }
        }

        private static void Disable(string reason)
        {
            _reason = reason;
            _armed = false;
            PatchCommon.WarnOnce("turret.install", reason);
            PatchCommon.Info("[QSystem][turret] NOT ARMED (vanilla fire rate): " + reason);
        }

        // Scales power by the turret's quality factor so the turret shoots faster. Power below 0.1 is left
        // untouched, as is any factor of 1 or less.
        private static void Prefix(ref TurretComponent __instance, PlanetFactory factory, ref float power)
        {
            // This check sits outside the try because it is cheap and needs no guard.
            if (!_armed || power < 0.1f)
            {
                return;
            }
            try
            {
                // The setting is read again on every shot, so turning it off takes effect without
                // removing the patches.
                if (!PatchCommon.Enabled || QualityConfig.TurretFireRateBonus == null || !QualityConfig.TurretFireRateBonus.Value)
                {
                    return;
                }
                // A null factory still looks up a factor, using planet id -1.
                int planetId = factory == null ? -1 : factory.planetId;
                float factor = QualityData.TurretFireFactor(planetId, __instance.entityId);
                if (factor <= 1.0f)
                {
                    return;
                }
                // power is passed by ref, so the original method gets the scaled value: 1.0 with a
                // factor of 1.25 becomes 1.25.
                power *= factor;
                PatchCommon.Debug(ref _logged, "[QSystem][turret] fire rate bonus active (planet=" + planetId + " entity=" + __instance.entityId + " factor=" + factor.ToString("F2") + ")");
                PatchCommon.Effective(ref _hits, "turret", " (methods=" + _patched + ")");
            }
            catch (Exception ex)
            {
                // The prefix returns void, so the original Shoot_* method still runs after this
                // handler catches an exception.
                PatchCommon.WarnOnce("turret.prefix", ex.ToString());
            }
        }

        internal static string Describe()
        {
            try
            {
                // The setting is checked before _armed, so a disabled setting is reported as such
                // even if Apply never ran.
                if (QualityConfig.TurretFireRateBonus == null || !QualityConfig.TurretFireRateBonus.Value)
                {
                    return "turret fire rate NOT ARMED (vanilla, reason: turretFireRateBonus disabled)";
                }
                if (!_armed)
                {
                    return "turret fire rate NOT ARMED (vanilla, reason: " + (_reason ?? "not applied yet") + ")";
                }
                return "turret fire rate armed (power *= quality curve; methods=" + _patched + "/" + MethodNames.Length + ", hits=" + _hits + ")";
            }
            catch (Exception)
            {
                return "turret fire rate state unavailable";
            }
        }
    }
}
