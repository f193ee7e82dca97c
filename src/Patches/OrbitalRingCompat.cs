/*
 * Keeps quality points attached to products that the ring mod moves out of an assembler. Harmony
 * prefixes on its two transfer methods snapshot assembler.produced and the current counts of every
 * matching destination slot into a per-thread CallState. The postfixes compare produced before and
 * after, pair each moved amount with the growth of a matching destination, take that many points
 * from QualityData and add them to the destination. Reflection members are resolved once in Apply,
 * and no hook does any work until Apply has set _armed. A transpiler separately widens the short
 * conversions in the ring mod's station sync method.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace DSPQualitySystem.Patches
{
    /// <summary>
    /// Optional compatibility with Project_Orbital_Ring.
    /// OrbitalRing products move to OrbitalRing's own shared storage
    /// (OrbitalRingStorage.storageItem) / an elevator station's store, NOT into the
    /// assembler's own output storage or station. QualitySystem tracks products by
    /// entry-local inc points, so without this the quality points would not follow.
    ///
    /// Assembler production is moved to shared storage by
    /// OrbitalRingStorageCalculate.ShareStorageForOrbitalAssembler and to an elevator
    /// store by OrbitalAssembler.OrbitalAssemblerInternalUpdate. The compat saves
    /// assembler.produced before either move and, in its own postfix, takes the
    /// matching quality points for the moved products and adds them to the destination
    /// (capped at 10 points per item). Unmatched moves are only counted.
    /// On a compat miss the move simply behaves exactly as if OrbitalRing were absent.
    /// </summary>
    internal static class OrbitalRingCompat
    {
        private const string Tag = "[QSystem][orbitalring] ";
        private const string AssemblyName = "ProjectOrbitalRing";
        private const string GuidGuard = "org.ringauthor.OrbitalRing";
        /// <summary>
        /// Once a transfer has happened, a counter summary is logged on every 200th successful
        /// transfer (200, 400, ...), in dev mode only.
        /// </summary>
        private const int EffectiveLogEvery = 200;
        /// <summary>
        /// Caps the per-transfer dev-mode lines at 20 until ResetState clears the count.
        /// </summary>
        private const int DebugLogLimit = 20;
        /// <summary>
        /// Stored in CallState.Mode; the value picks CollectShared or CollectElevator in Begin and
        /// the counter bumped in End.
        /// </summary>
        private const int ModeSharedStorage = 0;
        private const int ModeElevatorStorage = 1;

        /// <summary>
        /// _armed is set only at the end of a fully successful Apply, and Begin returns early while
        /// it is false. _reason keeps the last Disable text for Describe.
        /// </summary>
        private static bool _armed;
        private static string _reason;

        /// <summary>
        /// Filled by ResolveReflection. The hooks use these without null checks, which relies on
        /// _armed staying false whenever one is missing.
        /// </summary>
        private static PropertyInfo _managerInstance;
        private static MethodInfo _getRingData;
        private static PropertyInfo _ringsProperty;
        private static PropertyInfo _capacityProperty;
        private static MethodInfo _getPair;
        private static MethodInfo _getElevatorStorage;
        private static MethodInfo _isOneFull;
        private static FieldInfo _ringStorageField;
        private static FieldInfo _storageItemField;
        private static FieldInfo _pairElevatorField;
        private static FieldInfo _pairStationField;
        private static FieldInfo _pairTypeField;
        /// <summary>
        /// Boxed StationType.Assembler value, compared with Equals against each pair's third tuple
        /// field.
        /// </summary>
        private static object _assemblerStationType;
        /// <summary>
        /// Kept so Apply can find ShareStorageForOrbitalStation and build its by-ref parameter
        /// signature.
        /// </summary>
        private static Type _storageCalcType;
        private static Type _ringStorageType;

        /// <summary>
        /// Counters reported by Describe and the periodic log. _zeroPool counts matches for which
        /// QualityData returned no points, and _missedMoves counts products whose move was not
        /// fully matched.
        /// </summary>
        private static long _moves;
        private static long _points;
        private static long _zeroPool;
        private static long _missedMoves;
        private static long _sharedMoves;
        private static long _elevatorMoves;
        private static int _debugLogs;
        private static bool _firstLogged;
        private static bool _firstMissLogged;

        /// <summary>
        /// Snapshot taken by Begin and used by End for one call of a hooked method. It is reused
        /// across calls, so ProducedBefore only ever grows.
        /// </summary>
        private sealed class CallState
        {
            public bool Active;
            public int Mode;
            public int PlanetId;
            public int EntityId;
            public int ProducedLength;
            /// <summary>
            /// Only the first ProducedLength values are meaningful; the array is reallocated only
            /// when a longer produced array is seen.
            /// </summary>
            public int[] ProducedBefore = new int[0];
            public readonly List<Entry> Entries = new List<Entry>();
        }

        /// <summary>
        /// One destination slot to watch. It is either a shared-storage dictionary entry (Dict set,
        /// with the int[] holding count at [0] and points at [1]) or one StationStore slot (Store
        /// and StoreIndex set). CountBefore is the slot's count at prefix time.
        /// </summary>
        private struct Entry
        {
            public int ItemId;
            public int CountBefore;
            public Dictionary<int, int[]> Dict;
            public int[] SharedArray;
            public StationStore[] Store;
            public int StoreIndex;
        }

        /// <summary>
        /// ThreadStatic, so hooks running on different threads each get their own CallState. The
        /// field starts null on every thread, and Begin creates it when first needed.
        /// </summary>
        [ThreadStatic]
        private static CallState _state;

        /// <summary>
        /// Runs in dependency order: presence check, reflection, then patches. Any failing step
        /// calls Disable and returns before _armed is set, and any exception lands in the catch,
        /// which also leaves the compat disarmed.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            try
            {
                if (harmony == null) { Disable("no harmony instance"); return; }
                if (!PatchCommon.Enabled) { Disable("quality system disabled"); return; }
                if (!OrbitalRingPresent()) { Disable("OrbitalRing (ProjectOrbitalRing) is not installed"); return; }
                if (!ResolveReflection()) { return; }

                // The assembler-side move is ShareStorageForOrbitalAssembler and the
                // elevator-side move is OrbitalAssembler.OrbitalAssemblerInternalUpdate; bracket both.
                var shareMethod = FindStatic(
                    "ProjectOrbitalRing.Patches.Logic.OrbitalRing.OrbitalRingStorageCalculate",
                    "ShareStorageForOrbitalAssembler",
                    new Type[] { typeof(AssemblerComponent).MakeByRefType(), typeof(FactorySystem) });
                var elevatorMethod = FindStatic(
                    "ProjectOrbitalRing.Patches.Logic.OrbitalRing.OrbitalAssembler",
                    "OrbitalAssemblerInternalUpdate",
                    new Type[] { typeof(AssemblerComponent).MakeByRefType(), typeof(int) });
                // Either transfer hook is useful on its own, so only finding neither of them
                // disables the compat.
                if (shareMethod == null && elevatorMethod == null)
                {
                    Disable("OrbitalRing production transfer methods not found (unsupported version)");
                    return;
                }

                if (shareMethod != null)
                {
                    harmony.Patch(shareMethod,
                        prefix: new HarmonyMethod(typeof(OrbitalRingCompat).GetMethod("SharedPrefix",
                            BindingFlags.NonPublic | BindingFlags.Static)),
                        postfix: new HarmonyMethod(typeof(OrbitalRingCompat).GetMethod("SharedPostfix",
                            BindingFlags.NonPublic | BindingFlags.Static)));
                }
                if (elevatorMethod != null)
                {
                    harmony.Patch(elevatorMethod,
                        prefix: new HarmonyMethod(typeof(OrbitalRingCompat).GetMethod("ElevatorPrefix",
                            BindingFlags.NonPublic | BindingFlags.Static)),
                        postfix: new HarmonyMethod(typeof(OrbitalRingCompat).GetMethod("ElevatorPostfix",
                            BindingFlags.NonPublic | BindingFlags.Static)));
                }

                // Station production sync in OrbitalRingStorageCalculate.ShareStorageForOrbitalStation
                // truncates its sums to short (conv.i2), which wraps to a negative value once the
                // shared item total exceeds 32767. Widen every conv.i2 in that method to conv.i4
                // (no value change below 32767).
                MethodInfo stationShareMethod = null;
                // ResolveReflection does not check _storageCalcType, so the lookup is guarded
                // here.
                if (_storageCalcType != null && _ringStorageType != null)
                {
                    stationShareMethod = _storageCalcType.GetMethod(
                        "ShareStorageForOrbitalStation",
                        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static,
                        null,
                        new Type[] { typeof(StationComponent).MakeByRefType(),
                                     _ringStorageType.MakeByRefType() },
                        null);
                }
                if (stationShareMethod != null)
                {
                    harmony.Patch(stationShareMethod,
                        transpiler: new HarmonyMethod(typeof(OrbitalRingCompat).GetMethod("StationShareTranspiler",
                            BindingFlags.NonPublic | BindingFlags.Static)));
                }
                else
                {
                    // The transfer hooks still arm without this method; only the widening is lost.
                    PatchCommon.Info(Tag + "ShareStorageForOrbitalStation not found; the short-truncation fix for the station sync is skipped (large stocks may show negative points)");
                }

                _armed = true;
                PatchCommon.Info(Tag + "armed: quality points now follow OrbitalRing products into shared storage / elevator storage (shared="
                    + (shareMethod != null) + " elevator=" + (elevatorMethod != null) + " stationShareConv=" + (stationShareMethod != null) + ")");
            }
            catch (Exception ex)
            {
                Disable("install failed: " + ex.Message);
                QualityEnv.WarnOnce("orbitalring.install", ex);
            }
        }

        /// <summary>
        /// Scans the loaded assemblies for the ring mod's simple name first, then falls back to
        /// Type.GetType. Any exception counts as absent.
        /// </summary>
        private static bool OrbitalRingPresent()
        {
            try
            {
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < assemblies.Length; i++)
                {
                    var asm = assemblies[i];
                    if (asm == null) { continue; }
                    var name = asm.GetName();
                    if (name != null && name.Name == AssemblyName)
                    {
                        return true;
                    }
                }
                return Type.GetType(
                    "ProjectOrbitalRing.ProjectOrbitalRing, ProjectOrbitalRing") != null;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Clears every cached member first, so nothing from an earlier run survives a failed one.
        /// _storageCalcType and _ringStorageType are set before the null check because Apply reads
        /// them afterwards.
        /// </summary>
        private static bool ResolveReflection()
        {
            _managerInstance = null;
            _getRingData = null;
            _ringsProperty = null;
            _capacityProperty = null;
            _getPair = null;
            _getElevatorStorage = null;
            _isOneFull = null;
            _ringStorageField = null;
            _storageItemField = null;
            _pairElevatorField = null;
            _pairStationField = null;
            _pairTypeField = null;
            _assemblerStationType = null;

            const string ns = "ProjectOrbitalRing.Patches.Logic.OrbitalRing.";
            Type managerType = Type.GetType(ns + "OrbitalStationManager, ProjectOrbitalRing");
            Type dataType = Type.GetType(ns + "PlanetOrbitalRingData, ProjectOrbitalRing");
            Type ringType = Type.GetType(ns + "EquatorRing, ProjectOrbitalRing");
            Type storageType = Type.GetType(ns + "OrbitalRingStorage, ProjectOrbitalRing");
            _storageCalcType = Type.GetType(ns + "OrbitalRingStorageCalculate, ProjectOrbitalRing");
            _ringStorageType = storageType;
            if (managerType == null || dataType == null || ringType == null || storageType == null)
            {
                Disable("OrbitalRing ring data types not found (unsupported version)");
                return false;
            }

            _managerInstance = managerType.GetProperty("Instance",
                BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
            _getRingData = managerType.GetMethod("GetPlanetOrbitalRingData",
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null,
                new Type[] { typeof(int) }, null);
            _ringsProperty = dataType.GetProperty("Rings",
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            _capacityProperty = ringType.GetProperty("Capacity",
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            _getPair = ringType.GetMethod("GetPair",
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null,
                new Type[] { typeof(int) }, null);
            _getElevatorStorage = ringType.GetMethod("GetElevatorStorage",
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null,
                new Type[] { typeof(int) }, null);
            _isOneFull = ringType.GetMethod("IsOneFull",
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            _ringStorageField = ringType.GetField("orbitalRingStorage",
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            _storageItemField = storageType.GetField("storageItem",
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

            // The hooks need all nine members, so one missing member disarms everything.
            if (_managerInstance == null || _getRingData == null || _ringsProperty == null
                || _capacityProperty == null || _getPair == null || _getElevatorStorage == null
                || _isOneFull == null || _ringStorageField == null || _storageItemField == null)
            {
                Disable("OrbitalRing ring data members missing (unsupported version)");
                return false;
            }

            // GetPair returns a value tuple. Its public Item1, Item2 and Item3 fields are read as
            // elevator index, station id and station type, which is how CollectElevator and
            // IsAssemblerPair use them.
            Type pairType = _getPair.ReturnType;
            if (pairType == null) { Disable("OrbitalRing GetPair has no tuple return type"); return false; }
            var pairFields = pairType.GetFields(BindingFlags.Public | BindingFlags.Instance);
            for (int i = 0; i < pairFields.Length; i++)
            {
                switch (pairFields[i].Name)
                {
                    case "Item1": _pairElevatorField = pairFields[i]; break;
                    case "Item2": _pairStationField = pairFields[i]; break;
                    case "Item3": _pairTypeField = pairFields[i]; break;
                }
            }
            if (_pairElevatorField == null || _pairStationField == null || _pairTypeField == null)
            {
                Disable("OrbitalRing GetPair tuple layout unsupported");
                return false;
            }
            Type pairTypeType = _pairTypeField.FieldType;
            if (pairTypeType.IsEnum)
            {
                // Enum.Parse throws when the enum has no Assembler member. That exception reaches
                // Apply's catch, which disables the compat.
                _assemblerStationType = Enum.Parse(pairTypeType, "Assembler");
            }
            // Also reached when the third tuple field is not an enum.
            if (_assemblerStationType == null)
            {
                Disable("OrbitalRing StationType.Assembler not found");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns null instead of throwing when the type or the exact overload is missing, so
        /// Apply treats either case as an unsupported version.
        /// </summary>
        private static MethodInfo FindStatic(string typeName, string methodName, Type[] parameters)
        {
            try
            {
                Type type = Type.GetType(typeName + ", " + AssemblyName);
                if (type == null) { return null; }
                return type.GetMethod(methodName,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, parameters, null);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Harmony injects arguments by position (__0, __1). The planet id comes from
        /// FactorySystem.factory.planet, and a null anywhere on that chain gives -1, which makes
        /// Begin skip the call.
        /// </summary>
        private static void SharedPrefix(ref AssemblerComponent __0, FactorySystem __1)
        {
            Begin(ref __0, __1 == null || __1.factory == null || __1.factory.planet == null ? -1 : __1.factory.planet.id, ModeSharedStorage);
        }

        private static void SharedPostfix(ref AssemblerComponent __0, FactorySystem __1)
        {
            End(ref __0);
        }

        /// <summary>
        /// The hooked method's int argument is passed to Begin as the planet id.
        /// </summary>
        private static void ElevatorPrefix(ref AssemblerComponent __0, int __1)
        {
            Begin(ref __0, __1, ModeElevatorStorage);
        }

        private static void ElevatorPostfix(ref AssemblerComponent __0, int __1)
        {
            End(ref __0);
        }

        /// <summary>
        /// Rewrites every conv.i2 in the method. For example, a sum of 40000 narrowed by conv.i2
        /// becomes -25536, while conv.i4 keeps 40000.
        /// </summary>
        private static IEnumerable<CodeInstruction> StationShareTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            int widened = 0;
            foreach (var ci in instructions)
            {
                if (ci.opcode == OpCodes.Conv_I2) { ci.opcode = OpCodes.Conv_I4; widened++; }
                yield return ci;
            }
            PatchCommon.Info(Tag + "ShareStorageForOrbitalStation: widened " + widened + " conv.i2 to conv.i4 (station inc truncation fix)");
        }

        /// <summary>
        /// Resets the state before any check, so a call that returns early leaves Active false and
        /// the matching End does nothing.
        /// </summary>
        private static void Begin(ref AssemblerComponent assembler, int planetId, int mode)
        {
            // Defensive reset: End() should have run for the previous call on this
            // thread, but a throwing postfix chain ahead of one of ours could leak.
            var state = _state;
            if (state == null) { state = new CallState(); _state = state; }
            state.Active = false;
            state.Mode = mode;
            state.PlanetId = planetId;
            state.EntityId = assembler.entityId;
            state.Entries.Clear();

            try
            {
                if (!_armed) { return; }
                // Ids of 0 or below, including the -1 from SharedPrefix, cannot be looked up.
                if (planetId <= 0 || assembler.entityId <= 0) { return; }
                RecipeExecuteData exec = assembler.recipeExecuteData;
                int[] produced = assembler.produced;
                if (exec == null || exec.products == null || produced == null
                    || exec.products.Length == 0 || produced.Length == 0) { return; }

                // If produced holds nothing, nothing can move, so the reflection walk is skipped.
                bool anyProduced = false;
                for (int i = 0; i < produced.Length; i++)
                {
                    if (produced[i] > 0) { anyProduced = true; break; }
                }
                if (!anyProduced) { return; }

                int len = produced.Length;
                if (state.ProducedBefore.Length < len) { state.ProducedBefore = new int[len]; }
                // A copy is needed because End reads assembler.produced again and compares against
                // these values; a stored reference would see any in-place change made by the
                // hooked method.
                System.Array.Copy(produced, state.ProducedBefore, len);
                state.ProducedLength = len;

                object ring = GetRingData(planetId);
                if (ring == null) { return; }
                var rings = _ringsProperty.GetValue(ring) as IList;
                if (rings == null || rings.Count == 0) { return; }

                // The assembler is matched per pair slot rather than per ring, so every ring on
                // the planet is scanned.
                for (int r = 0; r < rings.Count; r++)
                {
                    object entry = rings[r];
                    if (entry == null) { continue; }
                    if (mode == ModeSharedStorage)
                    {
                        CollectShared(entry, assembler.id, exec.products, state.Entries);
                    }
                    else
                    {
                        CollectElevator(entry, assembler.id, exec.products, state.Entries);
                    }
                }
                // Active only when some destination slot was found; otherwise End returns at once.
                state.Active = state.Entries.Count > 0;
            }
            catch (Exception ex)
            {
                state.Active = false;
                QualityEnv.WarnOnce("orbitalring.prefix", ex);
            }
        }

        /// <summary>
        /// For every pair slot that holds this assembler, records one Entry per product against the
        /// ring's storageItem dictionary. A product with no array yet gets CountBefore 0 and a null
        /// array, so an array created during the move still counts as growth from 0. A ring whose
        /// IsOneFull returns false is skipped.
        /// </summary>
        private static void CollectShared(object ring, int assemblerId, int[] products, List<Entry> entries)
        {
            bool oneFull = (bool)_isOneFull.Invoke(ring, null);
            if (!oneFull) { return; }

            object storage = _ringStorageField.GetValue(ring);
            if (storage == null) { return; }
            var store = _storageItemField.GetValue(storage) as Dictionary<int, int[]>;
            if (store == null) { return; }

            int capacity = (int)_capacityProperty.GetValue(ring, null);
            for (int p = 0; p < capacity; p++)
            {
                object pair = _getPair.Invoke(ring, new object[] { p });
                if (pair == null || !IsAssemblerPair(pair, assemblerId)) { continue; }
                for (int pi = 0; pi < products.Length; pi++)
                {
                    int item = products[pi];
                    if (item <= 0) { continue; }
                    int[] arr;
                    // arr[0] is read as the count and arr[1] as the points, hence the length
                    // check.
                    if (store.TryGetValue(item, out arr) && arr != null && arr.Length >= 2)
                    {
                        entries.Add(new Entry { ItemId = item, CountBefore = arr[0], Dict = store, SharedArray = arr });
                    }
                    else
                    {
                        entries.Add(new Entry { ItemId = item, CountBefore = 0, Dict = store, SharedArray = null });
                    }
                }
            }
        }

        /// <summary>
        /// For every pair slot that holds this assembler and has an elevator index other than -1,
        /// records each elevator StationStore slot whose item is one of the recipe's products.
        /// </summary>
        private static void CollectElevator(object ring, int assemblerId, int[] products, List<Entry> entries)
        {
            int capacity = (int)_capacityProperty.GetValue(ring, null);
            for (int p = 0; p < capacity; p++)
            {
                object pair = _getPair.Invoke(ring, new object[] { p });
                if (pair == null || !IsAssemblerPair(pair, assemblerId)) { continue; }
                int elevatorIndex = (int)_pairElevatorField.GetValue(pair);
                if (elevatorIndex == -1) { continue; }
                var stores = _getElevatorStorage.Invoke(ring, new object[] { p }) as StationStore[];
                if (stores == null) { continue; }
                for (int s = 0; s < stores.Length; s++)
                {
                    int item = stores[s].itemId;
                    if (item <= 0 || Array.IndexOf(products, item) < 0) { continue; }
                    entries.Add(new Entry { ItemId = item, CountBefore = stores[s].count, Store = stores, StoreIndex = s });
                }
            }
        }

        /// <summary>
        /// True only when the pair's station field is a boxed int equal to assemblerId and its type
        /// field equals StationType.Assembler.
        /// </summary>
        private static bool IsAssemblerPair(object pair, int assemblerId)
        {
            object st = _pairStationField.GetValue(pair);
            if (!(st is int) || (int)st != assemblerId) { return false; }
            object ty = _pairTypeField.GetValue(pair);
            return ty != null && ty.Equals(_assemblerStationType);
        }

        /// <summary>
        /// Reads the manager singleton, then its ring data for the planet; returns null while no
        /// manager exists.
        /// </summary>
        private static object GetRingData(int planetId)
        {
            object manager = _managerInstance.GetValue(null, null);
            if (manager == null) { return null; }
            return _getRingData.Invoke(manager, new object[] { planetId });
        }

        /// <summary>
        /// For each product index, moved = before - after. That amount is split over watched
        /// entries of the same item in list order, each taking at most its own count growth.
        /// Example: before 7 and after 2 give moved 5; an entry that grew from 100 to 103 takes 3,
        /// and a second entry that grew by 4 takes the remaining 2.
        /// </summary>
        private static void End(ref AssemblerComponent assembler)
        {
            var state = _state;
            if (state == null || !state.Active) { return; }
            // Cleared first so that a throw below cannot make a later End act on this stale
            // snapshot.
            state.Active = false;

            try
            {
                int[] producedAfter = assembler.produced;
                RecipeExecuteData exec = assembler.recipeExecuteData;
                if (producedAfter == null || exec == null || exec.products == null) { return; }
                int n = producedAfter.Length;
                // n becomes the smallest of the three lengths, so no index can run past any of the
                // arrays.
                if (n > state.ProducedLength) { n = state.ProducedLength; }
                if (exec.products.Length < n) { n = exec.products.Length; }
                bool fromSmelt = assembler.recipeType == ERecipeType.Smelt;

                for (int i = 0; i < n; i++)
                {
                    // Zero or negative means nothing left at this index, so there is nothing to
                    // transfer.
                    int moved = state.ProducedBefore[i] - producedAfter[i];
                    if (moved <= 0) { continue; }
                    int item = exec.products[i];
                    if (item <= 0) { continue; }

                    int remaining = moved;
                    int matched = 0;
                    for (int e = 0; e < state.Entries.Count && remaining > 0; e++)
                    {
                        var entry = state.Entries[e];
                        if (entry.ItemId != item) { continue; }
                        // entry is a local copy of the struct. CurrentCount may refresh its
                        // SharedArray, and AddPoints then writes to that refreshed array, for
                        // example when the dictionary had no array for the item at prefix time.
                        int current = CurrentCount(ref entry);
                        int delta = current - entry.CountBefore;
                        if (delta <= 0) { continue; }
                        int take = delta < remaining ? delta : remaining;
                        remaining -= take;
                        matched += take;
                        // Takes points for take items from this assembler's pool, passing 4 for
                        // smelting recipes and 0 otherwise. A result of 0 or less leaves the
                        // destination unchanged and only bumps _zeroPool.
                        int pts = QualityData.TakeProductIncAbove(state.PlanetId, state.EntityId, take, fromSmelt ? 4 : 0);
                        if (pts <= 0)
                        {
                            _zeroPool++;
                            continue;
                        }
                        AddPoints(ref entry, pts);
                        _moves++;
                        _points += pts;
                        if (state.Mode == ModeSharedStorage) { _sharedMoves++; } else { _elevatorMoves++; }
                        if (!_firstLogged)
                        {
                            _firstLogged = true;
                            Info("OrbitalRing product quality path active: mode=" + ModeName(state.Mode)
                                + " planet=" + state.PlanetId + " entity=" + state.EntityId + " item=" + item
                                + " moved=" + take + " points=" + pts);
                        }
                        if (_moves % EffectiveLogEvery == 0)
                        {
                            Info("OrbitalRing transfers=" + _moves + " points=" + _points + " zeroPool=" + _zeroPool
                                + " missed=" + _missedMoves + " shared=" + _sharedMoves + " elevator=" + _elevatorMoves);
                        }
                        if (QualityConfig.DevMode && _debugLogs < DebugLogLimit)
                        {
                            _debugLogs++;
                            Info("OrbitalRing transfer mode=" + ModeName(state.Mode) + " item=" + item
                                + " take=" + take + " points=" + pts + " smelt=" + fromSmelt);
                        }
                    }
                    // Any part of the move without matching destination growth takes no points; it
                    // is only counted, and logged the first time.
                    if (matched < moved)
                    {
                        _missedMoves++;
                        if (!_firstMissLogged)
                        {
                            _firstMissLogged = true;
                            Info("OrbitalRing transfer destination NOT matched: mode=" + ModeName(state.Mode)
                                + " planet=" + state.PlanetId + " entity=" + state.EntityId + " item=" + item
                                + " moved=" + moved + " matched=" + matched + " entries=" + state.Entries.Count);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("orbitalring.postfix", ex);
            }
        }

        private static string ModeName(int mode)
        {
            return mode == ModeSharedStorage ? "shared" : "elevator";
        }

        /// <summary>
        /// Re-reads the dictionary so that an array added or replaced during the move is used,
        /// falling back to the array seen at prefix time and then to 0. A store slot whose item
        /// changed since the prefix reads as 0, so its delta is never positive. Any exception also
        /// yields 0.
        /// </summary>
        private static int CurrentCount(ref Entry entry)
        {
            try
            {
                if (entry.Dict != null)
                {
                    int[] arr;
                    if (entry.Dict.TryGetValue(entry.ItemId, out arr) && arr != null && arr.Length >= 2)
                    {
                        entry.SharedArray = arr;
                        return arr[0];
                    }
                    return entry.SharedArray == null ? 0 : entry.SharedArray[0];
                }
                if (entry.Store != null && entry.StoreIndex >= 0 && entry.StoreIndex < entry.Store.Length
                    && entry.Store[entry.StoreIndex].itemId == entry.ItemId)
                {
                    return entry.Store[entry.StoreIndex].count;
                }
            }
            catch (Exception) { }
            return 0;
        }

        /// <summary>
        /// Never lets a slot exceed 10 points per item, and adds in long so the sum cannot overflow
        /// int. Example: count 5 with 45 points plus 12 gives 57, which is capped to 50; the excess
        /// is not added anywhere.
        /// </summary>
        private static void AddPoints(ref Entry entry, int points)
        {
            try
            {
                if (points <= 0) { return; }
                if (entry.Dict != null)
                {
                    int[] arr = entry.SharedArray;
                    if (arr == null || arr.Length < 2) { return; }
                    long cap = (long)arr[0] * QualityMath.IncPerItemMax;
                    long t = (long)arr[1] + points;
                    arr[1] = t > cap ? (int)cap : (int)t;
                    return;
                }
                if (entry.Store != null && entry.StoreIndex >= 0 && entry.StoreIndex < entry.Store.Length)
                {
                    int idx = entry.StoreIndex;
                    long cap = (long)entry.Store[idx].count * QualityMath.IncPerItemMax;
                    long t = (long)entry.Store[idx].inc + points;
                    entry.Store[idx].inc = t > cap ? (int)cap : (int)t;
                }
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("orbitalring.addpoints", ex);
            }
        }

        /// <summary>
        /// Writes only in dev mode and only when Plugin.Log exists.
        /// </summary>
        private static void Info(string message)
        {
            if (!QualityConfig.DevMode) { return; }
            if (Plugin.Log != null) { Plugin.Log.LogInfo(Tag + message); }
        }

        /// <summary>
        /// One-line status: whether the compat is armed, the last Disable reason ("-" if none) and
        /// the counters.
        /// </summary>
        internal static string Describe()
        {
            return "OrbitalRing compat armed=" + _armed + " reason=" + (_reason ?? "-")
                + " transfers=" + _moves + " points=" + _points + " zeroPool=" + _zeroPool
                + " missed=" + _missedMoves + " shared=" + _sharedMoves + " elevator=" + _elevatorMoves;
        }

        /// <summary>
        /// Clears the transfer, point and zero-pool counters, the debug-line budget, the
        /// first-transfer flag and the calling thread's CallState. Other threads keep theirs
        /// because _state is ThreadStatic.
        /// </summary>
        internal static void ResetState()
        {
            _moves = 0;
            _points = 0;
            _zeroPool = 0;
            _debugLogs = 0;
            _firstLogged = false;
            _state = null;
        }

        /// <summary>
        /// Each call overwrites the previous reason that Describe reports.
        /// </summary>
        private static void Disable(string reason)
        {
            _armed = false;
            _reason = reason;
            PatchCommon.Info(Tag + "NOT ARMED (OrbitalRing products keep OrbitalRing's own inc): " + reason);
        }
    }
}
