/*
 * Copies splitter port rules and the sorter minimum from one building to another, alongside the
 * game's own setting copy-paste and blueprints. Capture fills a single clip when settings are
 * copied, and ApplyTo writes it out on paste. During blueprint generation the clip is appended to
 * the parameter array as a block; a block read back from parameters becomes a pending value for
 * the next paste or apply. Blueprint pastes are staged: blocks are queued before CreatePrebuilds,
 * tied to pre-build ids as pre-builds are added, and applied when each pre-build becomes an
 * entity. Every hook does nothing unless Apply patched at least one counted target.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace DSPQualitySystem.Patches
{
    // 분류기/분배기 설정 복사-붙여넣기 (건설 중 C/V)
    internal static class FilterCopy
    {
        private const string Tag = "[QSystem][filtercopy] ";
        private static bool _armed;
        /// <summary>
        /// Starts as "not run" and is replaced by the patch count in Apply or the failure text in
        /// Disable.
        /// </summary>
        private static string _reason = "not run";

        /// <summary>
        /// The clip filled by Capture: valid flag, source prototype, whether the source is a
        /// splitter or sorter, one rule per splitter port and the sorter minimum; ApplyTo and
        /// blueprint generation read it.
        /// </summary>
        private static bool _clipValid;
        private static int _clipProtoId;
        private static bool _clipSplitter;
        private static bool _clipSorter;
        private static readonly int[] _clipRules = new int[QualityMath.SplitterPortCount];
        private static int _clipMin;

        /// <summary>
        /// Counters shown by Describe; _pastes is handed by reference to PatchCommon.Effective.
        /// </summary>
        private static int _copies;
        private static long _pastes;
        private static int _logCopies;
        /// <summary>
        /// Set between the prefix and postfix of BlueprintUtils.GenerateBlueprintData, together
        /// with the frame it started in; BpParamWritePostfix needs both before treating a parameter
        /// write as generation.
        /// </summary>
        private static bool _inBlueprintGen;
        private static int _bpGenFrame = -1;
        /// <summary>
        /// A block read from parameters by BpParamReadPrefix, waiting for the next ApplyTo or
        /// parameter write; valid until applied, replaced by another read, or cleared by Capture or
        /// a finished paste.
        /// </summary>
        private static bool _bpPendingValid;
        private static int _bpPendingKind;
        private static int _bpPendingProtoId;
        private static readonly int[] _bpPendingRules = new int[QualityMath.SplitterPortCount];
        private static int _bpPendingMin;
        /// <summary>
        /// Set when a parameter write appended the pending block after BpPastePrefix cleared it, so
        /// BpPastePostfix knows to drop that block.
        /// </summary>
        private static bool _bpAppendedThisPaste;
        private static long _blueprintWrites, _blueprintReads;
        private static int _logBlueprint;
        /// <summary>
        /// Each of these caps its debug log at 12 lines.
        /// </summary>
        private static int _logParamNoBlock;
        private static int _logApplyNoBlock;
        private static int _logPreviewParams;

        internal static void Apply(Harmony harmony)
        {
            try
            {
                // Every hook method is resolved up front; if any of these ten is missing, nothing
                // is patched.
                MethodInfo copyPostfix = AccessTools.Method(typeof(FilterCopy), "CopyPostfix");
                MethodInfo pastePostfix = AccessTools.Method(typeof(FilterCopy), "PastePostfix");
                MethodInfo bpCopyPostfix = AccessTools.Method(typeof(FilterCopy), "BpCopyPostfix");
                MethodInfo bpPastePostfix = AccessTools.Method(typeof(FilterCopy), "BpPastePostfix");
                MethodInfo bpApplyPostfix = AccessTools.Method(typeof(FilterCopy), "BpApplyPostfix");
                MethodInfo bpPastePrefix = AccessTools.Method(typeof(FilterCopy), "BpPastePrefix");
                MethodInfo bpGenPrefix = AccessTools.Method(typeof(FilterCopy), "BpGenPrefix");
                MethodInfo bpGenPostfix = AccessTools.Method(typeof(FilterCopy), "BpGenPostfix");
                MethodInfo bpParamWritePostfix = AccessTools.Method(typeof(FilterCopy), "BpParamWritePostfix");
                MethodInfo bpParamReadPrefix = AccessTools.Method(typeof(FilterCopy), "BpParamReadPrefix");
                if (copyPostfix == null || pastePostfix == null || bpCopyPostfix == null || bpPastePostfix == null || bpApplyPostfix == null
                    || bpPastePrefix == null || bpGenPrefix == null || bpGenPostfix == null || bpParamWritePostfix == null || bpParamReadPrefix == null)
                {
                    Disable("postfix resolvers missing");
                    return;
                }

                // Each target below is optional: a missing method is skipped and only the count
                // shrinks.
                int patched = 0;
                MethodInfo copyFromFactory = AccessTools.Method(typeof(BuildingParameters), "CopyFromFactoryObject", new[] { typeof(int), typeof(PlanetFactory), typeof(bool), typeof(bool) });
                MethodInfo pasteToFactory = AccessTools.Method(typeof(BuildingParameters), "PasteToFactoryObject", new[] { typeof(int), typeof(PlanetFactory) });
                MethodInfo applyPrebuildParams = AccessTools.Method(typeof(BuildingParameters), "ApplyPrebuildParametersToEntity", new[] { typeof(int), typeof(int), typeof(int), typeof(int[]), typeof(string), typeof(PlanetFactory) });
                if (copyFromFactory != null)
                {
                    harmony.Patch(copyFromFactory, null, new HarmonyMethod(bpCopyPostfix));
                    patched++;
                }
                if (pasteToFactory != null)
                {
                    harmony.Patch(pasteToFactory, new HarmonyMethod(bpPastePrefix), new HarmonyMethod(bpPastePostfix));
                    patched++;
                }
                if (applyPrebuildParams != null)
                {
                    harmony.Patch(applyPrebuildParams, null, new HarmonyMethod(bpApplyPostfix));
                    patched++;
                }

                MethodInfo copySetting = AccessTools.Method(typeof(PlanetFactory), "CopyBuildingSetting", new[] { typeof(int) });
                MethodInfo pasteSetting = AccessTools.Method(typeof(PlanetFactory), "PasteBuildingSetting", new[] { typeof(int) });
                // Copy and paste setting are patched only as a pair and counted as two.
                if (copySetting != null && pasteSetting != null)
                {
                    harmony.Patch(copySetting, null, new HarmonyMethod(copyPostfix));
                    harmony.Patch(pasteSetting, null, new HarmonyMethod(pastePostfix));
                    patched += 2;
                }

                MethodInfo toParamsArray = AccessTools.Method(typeof(BuildingParameters), "ToParamsArray", new[] { typeof(int[]).MakeByRefType(), typeof(int).MakeByRefType() });
                MethodInfo fromParamsArray = AccessTools.Method(typeof(BuildingParameters), "FromParamsArray", new[] { typeof(int[]) });
                MethodInfo generateBlueprint = AccessTools.Method(typeof(BlueprintUtils), "GenerateBlueprintData", new[] { typeof(BlueprintData), typeof(PlanetData), typeof(PlanetAuxData), typeof(int[]), typeof(int), typeof(float), typeof(uint[]), typeof(bool) });
                if (toParamsArray != null)
                {
                    harmony.Patch(toParamsArray, null, new HarmonyMethod(bpParamWritePostfix));
                    patched++;
                }
                if (fromParamsArray != null)
                {
                    harmony.Patch(fromParamsArray, new HarmonyMethod(bpParamReadPrefix));
                    patched++;
                }
                if (generateBlueprint != null)
                {
                    harmony.Patch(generateBlueprint, new HarmonyMethod(bpGenPrefix), new HarmonyMethod(bpGenPostfix));
                    patched++;
                }

                // Patched for debug logging only and not counted among the 11.
                MethodInfo previewSetParams = AccessTools.Method(typeof(BuildPreview), "SetParameters", new[] { typeof(int), typeof(int[]) });
                MethodInfo previewParamsPrefix = AccessTools.Method(typeof(FilterCopy), "BpPreviewParamsPrefix");
                if (previewSetParams != null && previewParamsPrefix != null)
                {
                    harmony.Patch(previewSetParams, new HarmonyMethod(previewParamsPrefix));
                }

                MethodInfo createPrebuilds = AccessTools.Method(typeof(BuildTool_BlueprintPaste), "CreatePrebuilds", Type.EmptyTypes);
                MethodInfo pastePrebuildsPrefix = AccessTools.Method(typeof(FilterCopy), "PastePrebuildsPrefix");
                MethodInfo pastePrebuildsPostfix = AccessTools.Method(typeof(FilterCopy), "PastePrebuildsPostfix");
                if (createPrebuilds != null && pastePrebuildsPrefix != null && pastePrebuildsPostfix != null)
                {
                    harmony.Patch(createPrebuilds, new HarmonyMethod(pastePrebuildsPrefix), new HarmonyMethod(pastePrebuildsPostfix));
                    patched++;
                }

                // Pre-build and entity creation hooks carry staged blueprint blocks from a paste
                // to the finished building.
                MethodInfo addPrebuild = AccessTools.Method(typeof(PlanetFactory), "AddPrebuildDataWithComponents", new[] { typeof(PrebuildData) });
                MethodInfo addPrebuildPostfix = AccessTools.Method(typeof(FilterCopy), "AddPrebuildPostfix");
                if (addPrebuild != null && addPrebuildPostfix != null)
                {
                    harmony.Patch(addPrebuild, null, new HarmonyMethod(addPrebuildPostfix));
                    patched++;
                }

                MethodInfo addEntity = AccessTools.Method(typeof(PlanetFactory), "AddEntityDataWithComponents", new[] { typeof(EntityData), typeof(int) });
                MethodInfo addEntityPostfix = AccessTools.Method(typeof(FilterCopy), "AddEntityPostfix");
                if (addEntity != null && addEntityPostfix != null)
                {
                    harmony.Patch(addEntity, null, new HarmonyMethod(addEntityPostfix));
                    patched++;
                }

                // Armed when at least one of the 11 counted patches went in; the preview patch
                // alone does not arm.
                _armed = patched > 0;
                _reason = "patched " + patched + "/11 (BuildingParameters copy/paste/apply + Copy/PasteBuildingSetting + blueprint params/save/load + prebuild stage)";
            }
            catch (Exception ex)
            {
                Disable(ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Warns once under the filtercopy.apply key; patches already installed stay but return
        /// early because each checks _armed.
        /// </summary>
        private static void Disable(string reason)
        {
            _armed = false;
            _reason = reason;
            PatchCommon.WarnOnce("filtercopy.apply", Tag + "disabled: " + reason);
        }

        private static void BpCopyPostfix(int objectId, PlanetFactory factory) { Capture(factory, objectId, "bp-copy"); }
        /// <summary>
        /// Cleared before each paste so the postfix sees only appends made during this paste.
        /// </summary>
        private static void BpPastePrefix() { _bpAppendedThisPaste = false; }
        private static void BpPastePostfix(int objectId, PlanetFactory factory)
        {
            ApplyTo(factory, objectId, "bp-paste");
            // A pending block written into parameters during this paste is dropped so a later
            // paste does not apply it again.
            if (_bpAppendedThisPaste) _bpPendingValid = false;
        }

        /// <summary>
        /// A block carried in the entity's own parameters wins; if there is none or it does not fit
        /// the entity, the pending block or clip is applied through ApplyTo.
        /// </summary>
        private static void BpApplyPostfix(int entityId, int[] parameters, PlanetFactory factory)
        {
            try
            {
                if (_armed && TryReadBlock(parameters, out int kind, out int pid, out int[] rules, out int min)
                    && ApplyBlock(factory, entityId, kind, pid, rules, min, "bp-apply-params")) return;
                if (_armed && PatchCommon.DebugOn && _logApplyNoBlock < 12)
                {
                    _logApplyNoBlock++;
                    PatchCommon.Info(Tag + "bp-apply without block eid=" + entityId + " len=" + (parameters == null ? -1 : parameters.Length) + " tail=[" + TailText(parameters) + "]");
                }
            }
            catch (Exception ex) { PatchCommon.WarnOnce("filtercopy.blueprint-apply", ex.ToString()); }
            // Also reached after an exception in the block path, because the catch does not
            // return.
            ApplyTo(factory, entityId, "bp-apply");
        }

        private static void BpGenPrefix() { _inBlueprintGen = true; _bpGenFrame = Time.frameCount; }
        private static void BpGenPostfix() { _inBlueprintGen = false; _bpGenFrame = -1; }
        /// <summary>
        /// Appends a block to the parameter array being written: during generation in the same
        /// frame it uses the clip; otherwise it uses a pending block from an earlier read and marks
        /// it appended for BpPastePostfix.
        /// </summary>
        private static void BpParamWritePostfix(ref int[] _parameters, ref int _paramCount)
        {
            try
            {
                if (!_armed) return;
                // The frame match means a flag left set from an earlier frame does not make a
                // later write count as generation.
                if ((_inBlueprintGen && _bpGenFrame == Time.frameCount) && _clipValid)
                {
                    // Splitter takes precedence over sorter; a clip that is neither writes
                    // nothing.
                    int kind = _clipSplitter ? QualityMath.BlueprintBlockKindSplitter : (_clipSorter ? QualityMath.BlueprintBlockKindSorter : 0);
                    if (kind == 0) return;
                    AppendBlock(ref _parameters, ref _paramCount, kind, _clipProtoId, _clipRules, _clipMin);
                    _blueprintWrites++;
                    PatchCommon.Debug(ref _logBlueprint, Tag + "blueprint block written (save) kind=" + kind + " proto=" + _clipProtoId + " min=" + _clipMin + " ints=" + _parameters.Length);
                    return;
                }
                if (_bpPendingValid)
                {
                    AppendBlock(ref _parameters, ref _paramCount, _bpPendingKind, _bpPendingProtoId, _bpPendingRules, _bpPendingMin);
                    _bpAppendedThisPaste = true;
                    _blueprintWrites++;
                    PatchCommon.Debug(ref _logBlueprint, Tag + "blueprint block written (paste) kind=" + _bpPendingKind + " proto=" + _bpPendingProtoId + " ints=" + _parameters.Length);
                }
            }
            catch (Exception ex) { PatchCommon.WarnOnce("filtercopy.blueprint-write", ex.ToString()); }
        }

        /// <summary>
        /// Stores a found block as pending; without a block the pending value is left as it was.
        /// </summary>
        private static void BpParamReadPrefix(int[] _parameters)
        {
            try
            {
                if (!_armed) return;
                if (!TryReadBlock(_parameters, out int kind, out int pid, out int[] rules, out int min))
                {
                    if (PatchCommon.DebugOn && _logParamNoBlock < 12)
                    {
                        _logParamNoBlock++;
                        PatchCommon.Info(Tag + "bp-params read without block len=" + (_parameters == null ? -1 : _parameters.Length) + " tail=[" + TailText(_parameters) + "]");
                    }
                    return;
                }
                _bpPendingValid = true;
                _bpPendingKind = kind;
                _bpPendingProtoId = pid;
                _bpPendingMin = min;
                _blueprintReads++;
                // Clearing first matters when the block has fewer rules than ports: with 2 rules,
                // ports 2 and 3 become 0 instead of keeping values from an earlier read.
                Array.Clear(_bpPendingRules, 0, _bpPendingRules.Length);
                Array.Copy(rules, _bpPendingRules, Math.Min(rules.Length, _bpPendingRules.Length));
                PatchCommon.Debug(ref _logBlueprint, Tag + "blueprint block read kind=" + kind + " proto=" + pid + " min=" + min + " rules=[" + _bpPendingRules[0] + "," + _bpPendingRules[1] + "," + _bpPendingRules[2] + "," + _bpPendingRules[3] + "]");
            }
            catch (Exception ex) { PatchCommon.WarnOnce("filtercopy.blueprint-read", ex.ToString()); }
        }

        /// <summary>
        /// Only logs and never changes the parameters; arrays with a block are always logged,
        /// arrays without one only until the cap of 12 is reached.
        /// </summary>
        private static void BpPreviewParamsPrefix(int count, int[] paramArr)
        {
            try
            {
                if (!PatchCommon.DebugOn || paramArr == null || paramArr.Length == 0) return;
                bool hasBlock = TryReadBlock(paramArr, out int kind, out int pid, out int[] _, out int min);
                if (!hasBlock && _logPreviewParams >= 12) return;
                _logPreviewParams++;
                PatchCommon.Info(Tag + "bp-preview params count=" + count + " len=" + (paramArr == null ? -1 : paramArr.Length) + " block=" + (hasBlock ? "kind:" + kind + "/proto:" + pid + "/min:" + min : "none") + " tail=[" + TailText(paramArr) + "]");
            }
            catch (Exception ex) { PatchCommon.WarnOnce("filtercopy.preview-params", ex.ToString()); }
        }

        /// <summary>
        /// Returns up to the last 9 values, comma-separated; a 12-int array gives elements 3 to 11.
        /// </summary>
        private static string TailText(int[] array)
        {
            if (array == null) return "null";
            int start = Math.Max(0, array.Length - 9);
            StringBuilder sb = new StringBuilder();
            for (int i = start; i < array.Length; i++)
            {
                if (sb.Length > 0) sb.Append(',');
                sb.Append(array[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// One blueprint building's block, held between CreatePrebuilds and the entity creation of
        /// its pre-build.
        /// </summary>
        private sealed class BpClip
        {
            internal int Kind;
            internal int ProtoId;
            internal int Min;
            internal int[] Rules;
        }
        /// <summary>
        /// _bpQueue holds blocks not yet tied to a pre-build, in blueprint order; _bpByPrebuild
        /// maps a new pre-build id to the block it took.
        /// </summary>
        private static readonly List<BpClip> _bpQueue = new List<BpClip>();
        private static readonly Dictionary<int, BpClip> _bpByPrebuild = new Dictionary<int, BpClip>();

        private static long _bpStaged, _bpFlushed;
        private static int _logPasteStage;

        private static void PastePrebuildsPrefix(BuildTool_BlueprintPaste __instance)
        {
            try
            {
                // Both collections are cleared first, even when unarmed, so nothing from an
                // earlier paste survives.
                _bpQueue.Clear();
                _bpByPrebuild.Clear();
                if (!_armed || __instance == null || __instance.blueprint == null) return;
                BlueprintBuilding[] buildings = __instance.blueprint.buildings;
                if (buildings == null) return;
                int staged = 0;
                for (int i = 0; i < buildings.Length; i++)
                {
                    BlueprintBuilding building = buildings[i];
                    if (building != null && TryReadBlock(building.parameters, out int kind, out int pid, out int[] rules, out int min))
                    {
                        // A block without its own prototype id falls back to the building's item
                        // id, so matching by prototype in AddPrebuildPostfix still works.
                        int protoId = pid > 0 ? pid : building.itemId;
                        _bpQueue.Add(new BpClip { Kind = kind, ProtoId = protoId, Min = min, Rules = rules });
                        staged++;
                    }
                }
                _bpStaged += staged;
                if (PatchCommon.DebugOn && _logPasteStage < 6)
                {
                    _logPasteStage++;
                    PatchCommon.Info(Tag + "bp-stage queued=" + staged + " buildings=" + buildings.Length);
                }
            }
            catch (Exception ex) { PatchCommon.WarnOnce("filtercopy.paste-stage", ex.ToString()); }
        }

        // Blocks that no prebuild of this paste took are dropped, so no later prebuild takes them.
        private static void PastePrebuildsPostfix() { _bpQueue.Clear(); }

        /// <summary>
        /// Gives each new pre-build the first queued block with the same prototype id, so two
        /// queued splitter blocks go to the first two splitter pre-builds added; non-positive ids
        /// are ignored.
        /// </summary>
        private static void AddPrebuildPostfix(PrebuildData prebuild, ref int __result)
        {
            try
            {
                if (!_armed || __result <= 0 || _bpQueue.Count == 0) return;
                int protoId = prebuild.protoId;
                int index = -1;
                for (int i = 0; i < _bpQueue.Count; i++)
                {
                    if (_bpQueue[i].ProtoId == protoId) { index = i; break; }
                }
                if (index < 0) return;
                BpClip clip = _bpQueue[index];
                _bpQueue.RemoveAt(index);
                _bpByPrebuild[__result] = clip;
                if (PatchCommon.DebugOn && _logPasteStage < 12)
                {
                    _logPasteStage++;
                    PatchCommon.Info(Tag + "bp-stage prebuild id=" + __result + " proto=" + protoId + " kind=" + clip.Kind + " min=" + clip.Min);
                }
            }
            catch (Exception ex) { PatchCommon.WarnOnce("filtercopy.stage-prebuild", ex.ToString()); }
        }

        /// <summary>
        /// When a pre-build becomes an entity, its staged block is removed and applied to the new
        /// entity id; prebuildId links the two.
        /// </summary>
        private static void AddEntityPostfix(EntityData entity, int prebuildId, PlanetFactory __instance, ref int __result)
        {
            try
            {
                if (!_armed || prebuildId <= 0 || __result <= 0) return;
                if (!_bpByPrebuild.TryGetValue(prebuildId, out BpClip clip)) return;
                _bpByPrebuild.Remove(prebuildId);
                if (ApplyBlock(__instance, __result, clip.Kind, clip.ProtoId, clip.Rules, clip.Min, "bp-stage")) _bpFlushed++;
            }
            catch (Exception ex) { PatchCommon.WarnOnce("filtercopy.stage-entity", ex.ToString()); }
        }

        private static void CopyPostfix(PlanetFactory __instance, int objectId) { Capture(__instance, objectId, "copy-setting"); }
        private static void PastePostfix(PlanetFactory __instance, int objectId) { ApplyTo(__instance, objectId, "paste-setting"); }

        /// <summary>
        /// Any new copy invalidates a pending blueprint block, so a later paste uses this clip; an
        /// entity that is neither splitter nor sorter empties the clip instead of keeping the old
        /// one.
        /// </summary>
        private static void Capture(PlanetFactory factory, int entityId, string source)
        {
            try
            {
                if (!_armed || factory == null) return;
                _bpPendingValid = false;
                if (!DescribeEntity(factory, entityId, out int planetId, out int protoId, out bool splitter, out bool sorter)) { _clipValid = false; return; }
                _clipValid = true;
                _clipProtoId = protoId;
                _clipSplitter = splitter;
                _clipSorter = sorter;
                // Rules are read per port for a splitter; a source that is not a splitter stores
                // all rules as 0, and one that is not a sorter stores min 0.
                for (int i = 0; i < QualityMath.SplitterPortCount; i++) _clipRules[i] = splitter ? QualityData.GetSplitterRule(planetId, entityId, i) : 0;
                _clipMin = sorter ? QualityData.GetSorterMin(planetId, entityId) : 0;
                _copies++;
                PatchCommon.Debug(ref _logCopies, Tag + source + " eid=" + entityId + " proto=" + protoId + " split=" + (splitter ? "1" : "0") + " sorter=" + (sorter ? "1" : "0") + " min=" + _clipMin + " rules=[" + _clipRules[0] + "," + _clipRules[1] + "," + _clipRules[2] + "," + _clipRules[3] + "]");
            }
            catch (Exception ex) { PatchCommon.WarnOnce("filtercopy.capture", ex.ToString()); }
        }

        /// <summary>
        /// Tries the pending blueprint block first and consumes it only if it applied; otherwise
        /// falls back to the clip.
        /// </summary>
        private static void ApplyTo(PlanetFactory factory, int entityId, string source)
        {
            try
            {
                if (!_armed || factory == null) return;
                if (_bpPendingValid && ApplyBlock(factory, entityId, _bpPendingKind, _bpPendingProtoId, _bpPendingRules, _bpPendingMin, source + "-block"))
                {
                    _bpPendingValid = false;
                    return;
                }
                if (!_clipValid) return;
                if (!DescribeEntity(factory, entityId, out int planetId, out int protoId, out bool splitter, out bool sorter)) return;
                if ((splitter && !_clipSplitter) || (sorter && !_clipSorter)) return;   // 종류 불일치 → 건드리지 않음
                if (splitter) for (int i = 0; i < QualityMath.SplitterPortCount; i++) QualityData.SetSplitterRule(planetId, entityId, i, _clipRules[i]);
                if (sorter) QualityData.SetSorterMin(planetId, entityId, _clipMin);
                PatchCommon.Effective(ref _pastes, "filtercopy", " " + source + " eid=" + entityId + " proto=" + protoId + " from=" + _clipProtoId + " min=" + _clipMin);
            }
            catch (Exception ex) { PatchCommon.WarnOnce("filtercopy.apply-to", ex.ToString()); }
        }

        /// <summary>
        /// The parameter count is raised to the new length so the caller counts the appended ints;
        /// it is never lowered.
        /// </summary>
        private static void AppendBlock(ref int[] parameters, ref int paramCount, int kind, int protoId, int[] rules, int min)
        {
            parameters = QualityMath.AppendBlueprintBlock(parameters, kind, protoId, rules, min);
            if (paramCount < parameters.Length) paramCount = parameters.Length;
        }

        private static bool TryReadBlock(int[] parameters, out int kind, out int protoId, out int[] rules, out int min)
            => QualityMath.TryReadBlueprintBlock(parameters, out kind, out protoId, out rules, out min);

        /// <summary>
        /// Kind 0 is refused, the kind must match the target's type, and a positive prototype id
        /// must match exactly while 0 accepts any building of that type. Rules shorter than the
        /// port count leave the other ports at 0, and null rules set every port to 0.
        /// </summary>
        private static bool ApplyBlock(PlanetFactory factory, int entityId, int kind, int protoId, int[] rules, int min, string source)
        {
            try
            {
                if (!_armed || factory == null || kind == 0) return false;
                if (!DescribeEntity(factory, entityId, out int planetId, out int targetProtoId, out bool splitter, out bool sorter)) return false;
                if ((kind == QualityMath.BlueprintBlockKindSplitter && !splitter) || (kind == QualityMath.BlueprintBlockKindSorter && !sorter)) return false;
                if (protoId > 0 && protoId != targetProtoId) return false;
                if (splitter) for (int i = 0; i < QualityMath.SplitterPortCount; i++) { int rule = rules != null && i < rules.Length ? rules[i] : 0; QualityData.SetSplitterRule(planetId, entityId, i, rule); }
                if (sorter) QualityData.SetSorterMin(planetId, entityId, min);
                PatchCommon.Effective(ref _pastes, "filtercopy", " " + source + " eid=" + entityId + " proto=" + targetProtoId + " kind=" + kind + " min=" + min);
                return true;
            }
            catch (Exception ex) { PatchCommon.WarnOnce("filtercopy.apply-block", ex.ToString()); return false; }
        }

        /// <summary>
        /// All outputs are zeroed first so a false return leaves no stale values. Fails for an id
        /// outside the pool, an empty slot, an unknown prototype or prefab, or a building that is
        /// neither splitter nor inserter.
        /// </summary>
        private static bool DescribeEntity(PlanetFactory factory, int entityId, out int planetId, out int protoId, out bool splitter, out bool sorter)
        {
            planetId = 0; protoId = 0; splitter = false; sorter = false;
            EntityData[] pool = factory.entityPool;
            if (pool == null || entityId <= 0 || entityId >= pool.Length) return false;
            protoId = pool[entityId].protoId;
            if (protoId <= 0) return false;
            ItemProto item = LDB.items.Select(protoId);
            if (item == null || item.prefabDesc == null) return false;
            splitter = item.prefabDesc.isSplitter;
            sorter = item.prefabDesc.isInserter;     // 분류기 전용(SorterComponent)
            if (!splitter && !sorter) return false;
            planetId = factory.planetId;
            return planetId >= 0;
        }

        internal static bool Armed { get { return _armed; } }
        /// <summary>
        /// Clears the clip, pending block, generation flag and staging; _armed, _reason and the
        /// counters are kept for Describe.
        /// </summary>
        internal static void ResetState()
        {
            _clipValid = false;
            _clipProtoId = 0;
            _clipSplitter = false;
            _clipSorter = false;
            Array.Clear(_clipRules, 0, _clipRules.Length);
            _clipMin = 0;
            _bpPendingValid = false;
            _bpPendingKind = 0;
            _bpPendingProtoId = 0;
            Array.Clear(_bpPendingRules, 0, _bpPendingRules.Length);
            _bpPendingMin = 0;
            _bpAppendedThisPaste = false;
            _inBlueprintGen = false;
            _bpGenFrame = -1;
            _bpQueue.Clear();
            _bpByPrebuild.Clear();
        }
        internal static string Describe()
            => "armed=" + _armed + " reason=" + _reason
                + " copies=" + _copies + " pastes=" + _pastes
                + " clip=" + (_clipValid ? "proto:" + _clipProtoId : "empty")
                + " blueprintWrites=" + _blueprintWrites + " blueprintReads=" + _blueprintReads
                + " staged=" + _bpStaged + " flushed=" + _bpFlushed
                + " bp=" + (_bpPendingValid ? "kind:" + _bpPendingKind + "/proto:" + _bpPendingProtoId : "empty");
    }
}
