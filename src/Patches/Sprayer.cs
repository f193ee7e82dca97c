/*
 * Adds a quality bonus to the amount a spray coater writes, by rewriting the IL of
 * SpraycoaterComponent.InternalUpdate with a Harmony transpiler. Apply checks the config switch
 * and the Harmony instance, finds the target and the transpiler by reflection and registers the
 * patch. Harmony runs Transpiler during that Patch call, so the _sites count it leaves can be read
 * right after to decide whether the patch is armed. Transpiler routes the single matching
 * multiply-then-byte-conversion through QualityData.SprayBonusPoints with the coater's entityId.
 * NoteSpray keeps the spray and hit counters, and Describe reports the state, reason and counters
 * from the shared static fields.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace DSPQualitySystem.Patches
{
    // ------------------------------------------------------------------
    // Sprayer quality bonus: the spray write `num5 * incAbility` in
    // SpraycoaterComponent.InternalUpdate gets passed through
    // SprayBonusPoints(inc, entityId) before its byte conversion.
    // ------------------------------------------------------------------
    internal static class Sprayer
    {
        /// <summary>
        /// True only after a patch was registered and exactly one site was rewritten; Disable
        /// clears it.
        /// </summary>
        private static bool _armed;
        /// <summary>
        /// Holds the last Disable reason and stays null until Disable first runs.
        /// </summary>
        private static string _reason;

        // Patch points actually replaced (site count).
        private static int _sites;

        // Spray events that the bonus raised (inc before != after).
        private static long _hits;

        // NoteSpray calls seen.
        private static long _sprayed;

        // Debug lines emitted so far (bounded).
        private static int _logged;

        internal static bool Armed { get { return _armed; } }

        internal static void Apply(Harmony harmony)
        {
            try
            {
                if (QualityConfig.SprayerIncBonus == null
                    || !QualityConfig.SprayerIncBonus.Value)
                {
                    Disable("sprayerIncBonus disabled by config");
                    return;
                }
                if (harmony == null)
                {
                    Disable("harmony instance missing");
                    return;
                }
                // The parameter list picks the InternalUpdate overload taking CargoTraffic,
                // AnimData[] and int[]; if the game's signature differs, GetMethod returns null
                // and the patch is disabled below.
                MethodInfo target = typeof(SpraycoaterComponent).GetMethod(
                    "InternalUpdate",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null,
                    new Type[] { typeof(CargoTraffic), typeof(AnimData[]), typeof(int[]) },
                    null);
                // Transpiler is private and static, so only NonPublic | Static finds it.
                MethodInfo transpiler = typeof(Sprayer).GetMethod(
                    "Transpiler",
                    BindingFlags.NonPublic | BindingFlags.Static);
                if (target == null || transpiler == null)
                {
                    Disable("reflection miss (target=" + (target != null)
                        + ", transpiler=" + (transpiler != null) + ")");
                    return;
                }
                // Patch invokes Transpiler before it returns, so _sites already holds 0 or 1 at
                // the check below.
                harmony.Patch(target, null, null, new HarmonyMethod(transpiler));
                _armed = true;
                PatchCommon.Info("[QSystem][sprayer] patch registered: "
                    + "SpraycoaterComponent.InternalUpdate transpiler=SprayerTranspiler"
                    + " (inc = SprayBonusPoints(inc, entityId))");
                // Harmony has still installed the method, but with its instructions returned
                // unchanged, so the game keeps its vanilla spray result while _armed is cleared.
                if (_sites <= 0)
                {
                    // Transpiler found no matching site: nothing patched.
                    _armed = false;
                    Disable("transpiler ran but the (num5 * incAbility) byte write site was"
                        + " not found");
                    return;
                }
                PatchCommon.Info("[QSystem][sprayer] armed (sprayerIncBonus=True"
                    + ", patch points=" + _sites + ")");
            }
            catch (Exception e)
            {
                // Any exception from reflection or patching leaves the feature off, with the
                // exception text as the reason.
                Disable(e.ToString());
            }
        }

        private static void Disable(string reason)
        {
            _reason = reason;
            _armed = false;
            PatchCommon.WarnOnce("sprayer.install", reason);
            PatchCommon.Info("[QSystem][sprayer] NOT ARMED (vanilla spray result): "
                + reason);
        }

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            // The instructions are copied into a list so they can be searched by index and edited
            // in place; every exit returns this list, edited or not.
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            try
            {
                FieldInfo entityId = typeof(SpraycoaterComponent).GetField(
                    "entityId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                MethodInfo bonus = typeof(QualityData).GetMethod(
                    "SprayBonusPoints",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new Type[] { typeof(int), typeof(int) },
                    null);
                // Without either member no call can be emitted, so the method is returned as it
                // came.
                if (entityId == null || bonus == null)
                {
                    PatchCommon.WarnOnce("sprayer.transpiler",
                        "reflection miss (entityId=" + (entityId != null)
                        + ", bonus=" + (bonus != null) + ")");
                    return code;
                }
                // The byte idiom `num5 * incAbility` followed by Conv_U1, with
                // the incAbility field load within the five preceding instructions.
                List<int> sites = new List<int>();
                // Starts at 1 because each candidate looks back one instruction. Example: a
                // Conv_U1 at index 40 with Mul at 39 searches indexes 35 to 39 for ldfld
                // incAbility.
                for (int i = 1; i < code.Count; i++)
                {
                    if (code[i].opcode != OpCodes.Conv_U1
                        || code[i - 1].opcode != OpCodes.Mul)
                    {
                        continue;
                    }
                    // Math.Max keeps the look-back window inside the list for candidates near its
                    // start.
                    int from = Math.Max(0, i - 5);
                    bool hasIncAbility = false;
                    for (int j = from; j < i; j++)
                    {
                        FieldInfo field = code[j].operand as FieldInfo;
                        if (code[j].opcode == OpCodes.Ldfld
                            && field != null
                            && field.Name == "incAbility"
                            && field.DeclaringType == typeof(SpraycoaterComponent))
                        {
                            hasIncAbility = true;
                            break;
                        }
                    }
                    if (hasIncAbility)
                    {
                        sites.Add(i);
                    }
                }
                // The looser pass runs only when the strict one found nothing, and it can collect
                // several multiply-conversions.
                if (sites.Count == 0)
                {
                    // Fallback: any Conv_U1 directly preceded by a multiply.
                    for (int i = 1; i < code.Count; i++)
                    {
                        if (code[i].opcode != OpCodes.Conv_U1
                            || code[i - 1].opcode != OpCodes.Mul)
                        {
                            continue;
                        }
                        sites.Add(i);
                    }
                }

                int patched = 0;
                // Only a single candidate is rewritten. Zero or several candidates leave patched
                // at 0, so an ambiguous match never changes the method.
                if (sites.Count == 1)
                {
                    // Inserting at the Conv_U1 index places three instructions between the Mul and
                    // the conversion. The product stays on the stack as the first argument,
                    // ldarg.0 and ldfld push this instance's entityId as the second, and Conv_U1
                    // narrows the call's result to a byte. For a site at 40, the new code fills 40
                    // to 42 and Conv_U1 moves to 43.
                    int at = sites[0];
                    // result = SprayBonusPoints(result, entityId)
                    code.InsertRange(at, new CodeInstruction[]
                    {
                        new CodeInstruction(OpCodes.Ldarg_0),
                        new CodeInstruction(OpCodes.Ldfld, entityId),
                        new CodeInstruction(OpCodes.Call, bonus),
                    });
                    patched = 1;
                    PatchCommon.Info("[QSystem][sprayer] transpiler matched the"
                        + " byte-write site at instruction #" + at + " (inc = SprayBonusPoints(inc, entityId))");
                }
                // Apply reads this count after Patch returns to decide whether the patch is armed.
                _sites = patched;
                if (patched != 1)
                {
                    PatchCommon.WarnOnce("sprayer.transpiler.sites",
                        "expected 1 byte-write site, candidates=" + sites.Count
                        + "; spray bonus falls back to the vanilla result");
                }
            }
            catch (Exception e)
            {
                PatchCommon.WarnOnce("sprayer.transpiler", e.ToString());
            }
            return code;
        }

        // Counts one spray result.
        internal static void NoteSpray(int before, int after)
        {
            try
            {
                // A spray counts as a hit only when the value changed, while _sprayed counts every
                // call, so hits divided by sprays gives the share of sprays the bonus raised.
                if (after != before)
                {
                    _hits++;
                    PatchCommon.Debug(ref _logged,
                        "[QSystem][sprayer] +1 quality point: inc " + before + " -> " + after);
                }
                _sprayed++;
            }
            catch (Exception)
            {
                // Never break the native spray update.
            }
        }

        internal static string Describe()
        {
            try
            {
                // The live config value is read here, so this branch follows the current switch
                // rather than the one Apply saw.
                if (QualityConfig.SprayerIncBonus == null
                    || !QualityConfig.SprayerIncBonus.Value)
                {
                    return "sprayer inc bonus NOT ARMED (vanilla spray result"
                        + ", reason: sprayerIncBonus disabled)";
                }
                // With the switch on but _armed false, the stored reason is shown, and a null
                // reason reads as not applied yet.
                if (!_armed)
                {
                    return "sprayer inc bonus NOT ARMED (vanilla spray result"
                        + ", reason: " + (_reason ?? "not applied yet") + ")";
                }
                return "sprayer inc bonus armed (site=" + _sites
                    + ", chance from quality curve 0..100%"
                    + ", sprays=" + _sprayed + ", +1 hits=" + _hits + ")";
            }
            catch (Exception)
            {
                return "sprayer inc bonus state unavailable";
            }
        }
    }
}
