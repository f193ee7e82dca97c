// Stand-in for the ring mod "ProjectOrbitalRing" (another BepInEx plugin, assembly ProjectOrbitalRing),
// which OrbitalRingCompat reaches by reflection. Plain working replacement written from that
// file's use: rings with pair slots, the ring's shared storage, elevator stores, and the mod's
// three static moves. Copying ProjectOrbitalRing.dll next to GameHost.exe installs it.
using System;
using System.Collections.Generic;

namespace ProjectOrbitalRing
{
    /// <summary>The mod's plugin class; its presence is what the compat detects.</summary>
    public class ProjectOrbitalRing
    {
    }
}

namespace ProjectOrbitalRing.Patches.Logic.OrbitalRing
{
    public enum StationType { None, Station, Assembler }

    public class OrbitalStationManager
    {
        public static OrbitalStationManager Instance { get; } = new OrbitalStationManager();

        private readonly Dictionary<int, PlanetOrbitalRingData> planets = new Dictionary<int, PlanetOrbitalRingData>();

        public PlanetOrbitalRingData GetPlanetOrbitalRingData(int planetId)
        {
            PlanetOrbitalRingData data;
            if (!planets.TryGetValue(planetId, out data))
            {
                data = new PlanetOrbitalRingData();
                planets[planetId] = data;
            }
            return data;
        }
    }

    public class PlanetOrbitalRingData
    {
        public List<EquatorRing> Rings { get; } = new List<EquatorRing>();
    }

    public class OrbitalRingStorage
    {
        /// <summary>item id -> { count, inc points }</summary>
        public Dictionary<int, int[]> storageItem = new Dictionary<int, int[]>();
    }

    public class EquatorRing
    {
        private readonly (int, int, StationType)[] pairs;
        private readonly StationStore[][] elevatorStorage;
        public OrbitalRingStorage orbitalRingStorage = new OrbitalRingStorage();

        public EquatorRing(int capacity)
        {
            pairs = new (int, int, StationType)[capacity];
            elevatorStorage = new StationStore[capacity][];
            for (int i = 0; i < capacity; i++) pairs[i] = (-1, 0, StationType.None);
        }

        public int Capacity { get { return pairs.Length; } }

        /// <summary>(elevator index or -1, station or assembler id, what stands in the slot)</summary>
        public (int, int, StationType) GetPair(int index) { return pairs[index]; }

        public void SetPair(int index, int elevatorIndex, int id, StationType type, StationStore[] elevatorStore)
        {
            pairs[index] = (elevatorIndex, id, type);
            elevatorStorage[index] = elevatorStore;
        }

        public StationStore[] GetElevatorStorage(int index) { return elevatorStorage[index]; }

        /// <summary>The ring is closed once every slot holds a building.</summary>
        public bool IsOneFull()
        {
            for (int i = 0; i < pairs.Length; i++)
                if (pairs[i].Item3 == StationType.None) return false;
            return true;
        }
    }

    public static class OrbitalRingStorageCalculate
    {
        /// <summary>Moves a ring assembler's finished products into the closed ring's shared storage.</summary>
        public static void ShareStorageForOrbitalAssembler(ref AssemblerComponent assembler, FactorySystem factorySystem)
        {
            int planetId = factorySystem.factory.planet.id;
            foreach (var ring in OrbitalStationManager.Instance.GetPlanetOrbitalRingData(planetId).Rings)
            {
                if (!ring.IsOneFull()) continue;
                for (int p = 0; p < ring.Capacity; p++)
                {
                    var pair = ring.GetPair(p);
                    if (pair.Item2 != assembler.id || pair.Item3 != StationType.Assembler) continue;
                    int[] products = assembler.recipeExecuteData.products;
                    for (int i = 0; i < products.Length && i < assembler.produced.Length; i++)
                    {
                        int n = assembler.produced[i];
                        if (n <= 0) continue;
                        int[] arr;
                        if (!ring.orbitalRingStorage.storageItem.TryGetValue(products[i], out arr))
                        {
                            arr = new int[2];
                            ring.orbitalRingStorage.storageItem[products[i]] = arr;
                        }
                        arr[0] += n;
                        assembler.produced[i] -= n;
                    }
                }
            }
        }

        /// <summary>Moves a ring station's stores into the shared storage; the amount passes through a short.</summary>
        public static void ShareStorageForOrbitalStation(ref StationComponent station, ref OrbitalRingStorage storage)
        {
            for (int s = 0; s < station.storage.Length; s++)
            {
                int itemId = station.storage[s].itemId;
                int moved = (short)station.storage[s].count;
                if (itemId <= 0 || moved <= 0) continue;
                int[] arr;
                if (!storage.storageItem.TryGetValue(itemId, out arr))
                {
                    arr = new int[2];
                    storage.storageItem[itemId] = arr;
                }
                int inc = station.storage[s].count > 0 ? station.storage[s].inc * moved / station.storage[s].count : 0;
                arr[0] += moved;
                arr[1] += inc;
                station.storage[s].count -= moved;
                station.storage[s].inc -= inc;
            }
        }
    }

    public static class OrbitalAssembler
    {
        /// <summary>Moves a ring assembler's products into the stores of the elevator paired with it.</summary>
        public static void OrbitalAssemblerInternalUpdate(ref AssemblerComponent assembler, int planetId)
        {
            foreach (var ring in OrbitalStationManager.Instance.GetPlanetOrbitalRingData(planetId).Rings)
            {
                for (int p = 0; p < ring.Capacity; p++)
                {
                    var pair = ring.GetPair(p);
                    if (pair.Item1 == -1 || pair.Item2 != assembler.id || pair.Item3 != StationType.Assembler) continue;
                    StationStore[] stores = ring.GetElevatorStorage(p);
                    if (stores == null) continue;
                    int[] products = assembler.recipeExecuteData.products;
                    for (int s = 0; s < stores.Length; s++)
                    {
                        int i = Array.IndexOf(products, stores[s].itemId);
                        if (i < 0 || i >= assembler.produced.Length || assembler.produced[i] <= 0) continue;
                        stores[s].count += assembler.produced[i];
                        assembler.produced[i] = 0;
                    }
                }
            }
        }
    }
}
