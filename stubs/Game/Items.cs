// Stand-in for the game's Assembly-CSharp (global namespace): EItemType and the item and recipe
// tables that LDB.Load reads (plain data: ids, names, stack sizes, building prefabs). Plain working
// replacement written from src/'s use; not the game's code or data.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// EItemType tags each prototype built below. Items() gathers plain items, then buildings, in a
/// fixed order and sets each proto's index to its array position, so index follows list order
/// rather than ID. Building() gives a 3×3×3 select size when x is zero or less, takes roughRadius
/// as half of x and selectCenter height as half of z, and sets modelIndex to ID minus 1900 (2001
/// gives 101). Consumer() sets idle power to a tenth of work power, rounded down by integer
/// division. Recipes() returns nine fixed recipes whose item IDs match those Items() assigns.
/// </summary>
public enum EItemType { Unknown = 0, Resource = 1, Material = 2, Component = 3, Product = 4, Logistics = 5, Production = 6, Weapon = 7, Matrix = 8 }

internal static class GameTables
{
    static ItemProto Item(int id, string name, EItemType type, int stack)
    {
        return new ItemProto { ID = id, Name = name, Type = type, StackSize = stack };
    }

    static ItemProto Building(int id, string name, EItemType type, PrefabDesc desc)
    {
        if (desc.selectSize.x <= 0f) desc.selectSize = new Vector3(3f, 3f, 3f);
        desc.roughRadius = desc.selectSize.x * 0.5f;
        desc.selectCenter = new Vector3(0f, desc.selectSize.z * 0.5f, 0f);
        desc.modelIndex = id - 1900;
        return new ItemProto { ID = id, Name = name, Type = type, StackSize = 50, CanBuild = true, prefabDesc = desc };
    }

    static PrefabDesc Consumer(long work) { return new PrefabDesc { isPowerConsumer = true, workEnergyPerTick = work, idleEnergyPerTick = work / 10 }; }

    internal static ItemProto[] Items()
    {
        List<ItemProto> l = new List<ItemProto>();
        string[] raw = { "Iron Ore", "Copper Ore", "Silicon Ore", "Titanium Ore", "Stone", "Coal", "Crude Oil", "Water",
            "Hydrogen", "Deuterium", "Sulfuric Acid", "Log", "Plant Fuel", "Crystal Ore", "Ice Ore", "Magnetite" };
        for (int i = 0; i < raw.Length; i++) l.Add(Item(1001 + i, raw[i], EItemType.Resource, i >= 6 && i <= 10 ? 20 : 100));
        string[] mats = { "Iron Ingot", "Gear", "Copper Ingot", "Magnet", "Steel", "Glass", "Silicon", "Titanium Ingot",
            "Circuit Board", "Magnetic Coil", "Stone Brick", "Graphite", "Plastic", "Processor", "Electric Motor", "Prism",
            "Plasma Exciter", "Microcrystal", "Diamond", "Carbon Nanotube", "Graphene", "Organic Crystal", "Titanium Crystal",
            "Superconductor", "Particle Container", "Fuel Rod", "Hydrogen Fuel Rod", "Refined Oil", "Turbine", "Magnetic Ring",
            "Frame Material", "Quantum Chip", "Titanium Alloy", "Broadband", "Thruster", "Heavy Thruster", "Solar Sail",
            "Sphere Component", "Carrier Rocket", "Logistics Drone" };
        for (int i = 0; i < mats.Length; i++) l.Add(Item(1101 + i, mats[i], i < 8 || i == 10 ? EItemType.Material : EItemType.Component, i < 8 ? 100 : 200));
        for (int k = 1; k <= 3; k++)
        {
            ItemProto p = Item(1140 + k, "Proliferator Mk." + new string('I', k), EItemType.Product, 200);
            p.Ability = 1 << (k - 1); // 1, 2, 4 points per spray
            l.Add(p);
        }
        string[] ammo = { "Magazine", "Titanium Magazine", "Shell", "Missile", "Plasma Capsule", "Antimatter Capsule" };
        for (int i = 0; i < ammo.Length; i++) l.Add(Item(1601 + i, ammo[i], EItemType.Weapon, 50));
        string[] matrices = { "Blue Matrix", "Red Matrix", "Yellow Matrix", "Purple Matrix", "Green Matrix", "White Matrix" };
        for (int i = 0; i < matrices.Length; i++) l.Add(Item(6001 + i, matrices[i], EItemType.Matrix, 200));

        const EItemType Lg = EItemType.Logistics, Pr = EItemType.Production;
        for (int k = 1; k <= 3; k++)
        {
            l.Add(Building(2000 + k, "Conveyor Belt Mk." + new string('I', k), Lg, new PrefabDesc { isBelt = true, beltSpeed = k == 3 ? 5 : k, selectSize = new Vector3(1f, 1f, 0.5f) }));
            PrefabDesc s = Consumer(500 * k);
            s.isInserter = true;
            s.inserterSTT = 60 / k;
            s.selectSize = new Vector3(1f, 1f, 1f);
            l.Add(Building(2010 + k, "Sorter Mk." + new string('I', k), Lg, s));
        }
        l.Add(Building(2020, "Splitter", Lg, new PrefabDesc { isSplitter = true, selectSize = new Vector3(2f, 2f, 2f) }));
        l.Add(Building(2101, "Storage Box", Lg, new PrefabDesc { isStorage = true, storageCol = 10, storageRow = 3 }));
        l.Add(Building(2102, "Large Storage Box", Lg, new PrefabDesc { isStorage = true, storageCol = 10, storageRow = 6 }));
        PrefabDesc st = Consumer(20000);
        st.isStation = true; st.stationMaxItemKinds = 3; st.stationMaxItemCount = 5000; st.stationMaxEnergyAcc = 12000000; st.selectSize = new Vector3(8f, 8f, 10f);
        l.Add(Building(2103, "Logistics Station", Lg, st));
        PrefabDesc ist = Consumer(40000);
        ist.isStation = true; ist.stationMaxItemKinds = 5; ist.stationMaxItemCount = 10000; ist.stationMaxEnergyAcc = 48000000; ist.selectSize = new Vector3(10f, 10f, 14f);
        l.Add(Building(2104, "Interstellar Station", Lg, ist));

        l.Add(Building(2201, "Power Node", Pr, new PrefabDesc { isPowerNode = true, powerConnectDistance = 12f, powerCoverRadius = 6f, selectSize = new Vector3(1f, 1f, 5f) }));
        l.Add(Building(2202, "Wireless Power Tower", Pr, new PrefabDesc { isPowerNode = true, powerConnectDistance = 16f, powerCoverRadius = 8f, selectSize = new Vector3(1.5f, 1.5f, 6f) }));
        l.Add(Building(2203, "Substation", Pr, new PrefabDesc { isPowerNode = true, powerConnectDistance = 40f, powerCoverRadius = 20f, selectSize = new Vector3(3f, 3f, 8f) }));
        l.Add(Building(2204, "Wind Turbine", Pr, new PrefabDesc { isPowerGen = true, genKind = 1, genEnergyPerTick = 5000 }));
        l.Add(Building(2205, "Thermal Power Plant", Pr, new PrefabDesc { isPowerGen = true, genKind = 0, genEnergyPerTick = 36000 }));
        l.Add(Building(2206, "Solar Panel", Pr, new PrefabDesc { isPowerGen = true, genKind = 2, genEnergyPerTick = 6000 }));
        l.Add(Building(2207, "Ray Receiver", Pr, new PrefabDesc { isPowerGen = true, genKind = 3, genEnergyPerTick = 250000 }));
        l.Add(Building(2208, "Geothermal Station", Pr, new PrefabDesc { isPowerGen = true, genKind = 4, genEnergyPerTick = 80000 }));
        l.Add(Building(2209, "Fusion Plant", Pr, new PrefabDesc { isPowerGen = true, genKind = 0, genEnergyPerTick = 250000 }));

        PrefabDesc miner = Consumer(6000);
        miner.isMiner = true; miner.minerType = EMinerType.Vein; miner.minerPeriod = 20000;
        l.Add(Building(2301, "Mining Machine", Pr, miner));
        string[] makers = { "Smelter", "Assembler Mk.I", "Assembler Mk.II", "Assembler Mk.III", "Oil Refinery", "Chemical Plant", "Plane Smelter" };
        ERecipeType[] makerTypes = { ERecipeType.Smelt, ERecipeType.Assemble, ERecipeType.Assemble, ERecipeType.Assemble, ERecipeType.Refine, ERecipeType.Chemical, ERecipeType.Smelt };
        int[] makerSpeeds = { 10000, 7500, 10000, 15000, 10000, 10000, 20000 };
        for (int i = 0; i < makers.Length; i++)
        {
            PrefabDesc d = Consumer(6000 + 2000 * i);
            d.isAssembler = true; d.assemblerRecipeType = makerTypes[i]; d.assemblerSpeed = makerSpeeds[i];
            l.Add(Building(2302 + i, makers[i], Pr, d));
        }
        PrefabDesc pump = Consumer(5000);
        pump.isMiner = true; pump.minerType = EMinerType.Water; pump.minerPeriod = 20000;
        l.Add(Building(2309, "Water Pump", Pr, pump));
        PrefabDesc oil = Consumer(7000);
        oil.isMiner = true; oil.minerType = EMinerType.Oil; oil.minerPeriod = 20000;
        l.Add(Building(2310, "Oil Extractor", Pr, oil));
        PrefabDesc adv = Consumer(12000);
        adv.isMiner = true; adv.minerType = EMinerType.Vein; adv.minerPeriod = 10000;
        l.Add(Building(2311, "Advanced Mining Machine", Pr, adv));
        PrefabDesc ej = Consumer(20000);
        ej.isEjector = true; ej.launchChargeSpend = 200000;
        l.Add(Building(2312, "Rail Ejector", Pr, ej));
        PrefabDesc silo = Consumer(60000);
        silo.isSilo = true; silo.launchChargeSpend = 600000; silo.selectSize = new Vector3(6f, 6f, 12f);
        l.Add(Building(2313, "Launch Silo", Pr, silo));
        l.Add(Building(2314, "Spray Coater", Pr, new PrefabDesc { isSpraycoater = true, incCapacity = 600, selectSize = new Vector3(2f, 2f, 2f) }));
        PrefabDesc frac = Consumer(12000);
        frac.isFractionator = true; frac.fracProduceProb = 0.01f;
        l.Add(Building(2315, "Fractionator", Pr, frac));
        PrefabDesc lab = Consumer(8000);
        lab.isLab = true;
        l.Add(Building(2901, "Lab", Pr, lab));
        PrefabDesc lab2 = Consumer(16000);
        lab2.isLab = true;
        l.Add(Building(2902, "Advanced Lab", Pr, lab2));
        string[] turrets = { "Gauss Turret", "Laser Turret", "Cannon Turret", "Plasma Turret", "Missile Turret", "Local Plasma Turret" };
        for (int i = 0; i < turrets.Length; i++)
        {
            PrefabDesc t = Consumer(3000 + 3000 * i);
            t.isTurret = true; t.turretType = (ETurretType)i; t.turretRoundInterval = 10f + 5f * i;
            l.Add(Building(3001 + i, turrets[i], EItemType.Weapon, t));
        }

        ItemProto[] items = l.ToArray();
        for (int i = 0; i < items.Length; i++) items[i].index = i;
        return items;
    }

    static RecipeProto Recipe(int id, string name, ERecipeType type, int[] items, int[] counts, int[] results, int[] resultCounts, int time)
    {
        return new RecipeProto { ID = id, Name = name, Type = type, Items = items, ItemCounts = counts, Results = results, ResultCounts = resultCounts, TimeSpend = time };
    }

    internal static RecipeProto[] Recipes()
    {
        return new RecipeProto[]
        {
            Recipe(1, "Iron Ingot", ERecipeType.Smelt, new[] { 1001 }, new[] { 1 }, new[] { 1101 }, new[] { 1 }, 60),
            Recipe(2, "Magnet", ERecipeType.Smelt, new[] { 1001 }, new[] { 1 }, new[] { 1104 }, new[] { 1 }, 90),
            Recipe(3, "Copper Ingot", ERecipeType.Smelt, new[] { 1002 }, new[] { 1 }, new[] { 1103 }, new[] { 1 }, 60),
            Recipe(4, "Gear", ERecipeType.Assemble, new[] { 1101 }, new[] { 1 }, new[] { 1102 }, new[] { 1 }, 60),
            Recipe(5, "Magnetic Coil", ERecipeType.Assemble, new[] { 1104, 1103 }, new[] { 2, 1 }, new[] { 1110 }, new[] { 2 }, 60),
            Recipe(6, "Circuit Board", ERecipeType.Assemble, new[] { 1101, 1103 }, new[] { 2, 1 }, new[] { 1109 }, new[] { 2 }, 60),
            Recipe(7, "Proliferator Mk.I", ERecipeType.Assemble, new[] { 1006 }, new[] { 1 }, new[] { 1141 }, new[] { 1 }, 30),
            Recipe(8, "Blue Matrix", ERecipeType.Assemble, new[] { 1110, 1109 }, new[] { 1, 1 }, new[] { 6001 }, new[] { 1 }, 180),
            Recipe(9, "Deuterium", ERecipeType.Fractionate, new[] { 1009 }, new[] { 100 }, new[] { 1010 }, new[] { 1 }, 1),
        };
    }
}
