// Stand-in for the game's Assembly-CSharp (global namespace): FactorySystem (all but the inserter
// members), AssemblerComponent, RecipeExecuteData, ERecipeType, MinerComponent, EMinerType, EWorkState,
// VeinData, FractionatorComponent, SignData, AnimData, LabComponent, TechState, EjectorComponent,
// SiloComponent, DysonSwarm, DysonSphere, AstroData, StationComponent, StationStore, PlanetTransport,
// Cargo, EFactoryIOTargetType, TurretComponent, ETurretType, DefenseSystem, CombatUpgradeData, EnemyData.
// Plain working replacement written from src/'s use; not the game's code.
using System.Runtime.CompilerServices;

/// <summary>
/// Simplified replacement for the factory types. FactorySystem, PlanetTransport and DefenseSystem
/// each keep pools that start at index 1 and double in size when full, and their GameTick visits
/// the slots whose id matches their index. Each machine's power comes from the power system, or is
/// 1 when there is none. Production and use are added to the factory's product and consume
/// registers. A miner either pushes its ore into insertTarget or leaves it for a collecting
/// station, which moves it into storage slot 0.
/// </summary>
public enum ERecipeType { None = 0, Smelt = 1, Assemble = 2, Chemical = 3, Refine = 4, Fractionate = 5, Research = 6 }

public enum EMinerType { None = 0, Water = 1, Vein = 2, Oil = 3 }

public enum EWorkState { Idle = 0, Running = 1, Lack = 2, Full = 3 }

// Top byte of a typed io id; the low three bytes are the pool index (Storage: the entity id).
public enum EFactoryIOTargetType
{
    None = 0,
    CargoPath = 0x01000000,
    Assembler = 0x02000000,
    Storage = 0x03000000,
    Station = 0x04000000,
    Lab = 0x05000000,
    Ejector = 0x06000000,
    Silo = 0x07000000,
    PowerGen = 0x08000000,
}

public struct SignData { public uint signType; public uint iconId0; }

public struct AnimData { public float time; public float power; public uint state; }

public struct VeinData { public int id; public int productId; public int amount; public int groupIndex; public EMinerType minerType; }

public struct TechState { public bool unlocked; public long hashUploaded; public long hashNeeded; }

public struct AstroData { public int id; }

public struct CombatUpgradeData { public float damageScale; }

public struct EnemyData { public int id; }

public class DysonSwarm { }

public class DysonSphere { }

public class RecipeExecuteData
{
    public int[] requires;
    public int[] requireCounts;
    public int[] products;
    public int[] productCounts;
    public int timeSpend; // ticks at 1x

    public RecipeExecuteData(int[] requires, int[] requireCounts, int[] products, int[] productCounts, int timeSpend)
    {
        this.requires = requires;
        this.requireCounts = requireCounts;
        this.products = products;
        this.productCounts = productCounts;
        this.timeSpend = timeSpend;
    }
}

// The four global inc/power tables (levels 0..10) and the belt cargo record.
// Stand-in defaults: 50 inc per level, 100 power per level (not the game's values).
public struct Cargo
{
    public int item;
    public byte stack;
    public byte inc;

    public static int[] incTable = new int[] { 0, 50, 100, 150, 200, 250, 300, 350, 400, 450, 500 };
    public static double[] incTableMilli = new double[] { 0, 0.05, 0.1, 0.15, 0.2, 0.25, 0.3, 0.35, 0.4, 0.45, 0.5 };
    public static int[] powerTable = new int[] { 0, 100, 200, 300, 400, 500, 600, 700, 800, 900, 1000 };
    public static double[] powerTableRatio = new double[] { 1.0, 1.1, 1.2, 1.3, 1.4, 1.5, 1.6, 1.7, 1.8, 1.9, 2.0 };
}

public partial class FactorySystem
{
    public const int RegisterLength = 65536;
    public PlanetData planet;
    public PlanetFactory factory;
    public int[] productRegister = new int[RegisterLength];
    public int[] consumeRegister = new int[RegisterLength];

    public AssemblerComponent[] assemblerPool = new AssemblerComponent[8];
    public int assemblerCursor = 1;
    public MinerComponent[] minerPool = new MinerComponent[8];
    public int minerCursor = 1;
    public FractionatorComponent[] fractionatorPool = new FractionatorComponent[8];
    public int fractionatorCursor = 1;
    public LabComponent[] labPool = new LabComponent[8];
    public int labCursor = 1;
    public EjectorComponent[] ejectorPool = new EjectorComponent[8];
    public int ejectorCursor = 1;
    public SiloComponent[] siloPool = new SiloComponent[8];
    public int siloCursor = 1;

    // Shared research state of this planet's labs (the game keeps it in the tech history).
    public TechState researchTech;
    public int techHashedThisFrame;
    public long uMatrixPoint;
    public long hashRegister;

    public FactorySystem(PlanetFactory factory)
    {
        this.factory = factory;
        planet = factory.planet;
    }

    internal static void Grow<T>(ref T[] pool, int cursor)
    {
        if (cursor >= pool.Length) System.Array.Resize(ref pool, pool.Length * 2);
    }

    // Inc carried by n items out of a stack of count holding inc points.
    internal static int IncShare(int inc, int count, int n)
    {
        return count <= 0 ? 0 : (int)((long)inc * n / count);
    }

    internal static bool NeedsMatch(int[] needs, int itemId)
    {
        if (needs == null) return true;
        for (int k = 0; k < needs.Length && k < 6; k++) if (needs[k] == itemId) return true;
        return false;
    }

    public int NewAssemblerComponent(int entityId, int speed)
    {
        Grow(ref assemblerPool, assemblerCursor);
        int id = assemblerCursor++;
        assemblerPool[id] = new AssemblerComponent { id = id, entityId = entityId, speed = speed, needs = new int[6] };
        return id;
    }

    // Miner of entityId on the given veins, putting its ore into the entity insertTarget (0: none).
    public int NewMinerComponent(int entityId, EMinerType type, int[] veins, int period, int insertTarget)
    {
        Grow(ref minerPool, minerCursor);
        int id = minerCursor++;
        minerPool[id] = new MinerComponent
        {
            id = id, entityId = entityId, pcId = factory.entityPool[entityId].powerConId, type = type, veins = veins,
            veinCount = veins == null ? 0 : veins.Length, period = period, speed = 10000, speedDamper = 1f,
            minimumVeinAmount = 1, insertTarget = insertTarget,
        };
        factory.entityPool[entityId].minerId = id;
        return id;
    }

    public int NewFractionatorComponent(int entityId, int belt0, int belt1, int belt2, float produceProb)
    {
        Grow(ref fractionatorPool, fractionatorCursor);
        int id = fractionatorCursor++;
        fractionatorPool[id] = new FractionatorComponent
        {
            id = id, entityId = entityId, pcId = factory.entityPool[entityId].powerConId, belt0 = belt0, belt1 = belt1, belt2 = belt2, produceProb = produceProb,
            fluidInputMax = 40, productOutputMax = 20, fluidOutputMax = 20, speed = 1f, seed = (uint)(entityId * 7919 + 1),
        };
        factory.entityPool[entityId].fractionatorId = id;
        return id;
    }

    public int NewLabComponent(int entityId)
    {
        Grow(ref labPool, labCursor);
        int id = labCursor++;
        labPool[id] = new LabComponent { id = id, entityId = entityId, researchMode = true };
        return id;
    }

    public int NewEjectorComponent(int entityId, int bulletId, int chargeSpend)
    {
        Grow(ref ejectorPool, ejectorCursor);
        int id = ejectorCursor++;
        ejectorPool[id] = new EjectorComponent
        {
            id = id, entityId = entityId, planetId = planet == null ? 0 : planet.id, bulletId = bulletId, chargeSpend = chargeSpend,
        };
        return id;
    }

    public int NewSiloComponent(int entityId, int bulletId, int chargeSpend)
    {
        Grow(ref siloPool, siloCursor);
        int id = siloCursor++;
        siloPool[id] = new SiloComponent
        {
            id = id, entityId = entityId, planetId = planet == null ? 0 : planet.id, bulletId = bulletId, chargeSpend = chargeSpend,
        };
        return id;
    }

    float PowerOf(int pcId)
    {
        return factory.powerSystem == null ? 1f : factory.powerSystem.ConsumerRatio(pcId);
    }

    // One factory tick: assemblers, miners, fractionators, labs, ejectors, silos.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameTick(long time, bool isActive)
    {
        for (int i = 1; i < assemblerCursor; i++)
            if (assemblerPool[i].id == i)
                assemblerPool[i].InternalUpdate(PowerOf(assemblerPool[i].pcId), productRegister, consumeRegister);
        for (int i = 1; i < minerCursor; i++)
            if (minerPool[i].id == i)
                minerPool[i].InternalUpdate(factory, factory.veinPool, 1f, 0f, PowerOf(minerPool[i].pcId), productRegister);
        for (int i = 1; i < fractionatorCursor; i++)
            if (fractionatorPool[i].id == i)
                fractionatorPool[i].InternalUpdate(factory, PowerOf(fractionatorPool[i].pcId), null, productRegister, consumeRegister);
        for (int i = 1; i < labCursor; i++)
            if (labPool[i].id == i && labPool[i].researchMode)
                labPool[i].InternalUpdateResearch(PowerOf(labPool[i].pcId), 1f, consumeRegister, ref researchTech,
                    ref techHashedThisFrame, ref uMatrixPoint, ref hashRegister);
        for (int i = 1; i < ejectorCursor; i++)
            if (ejectorPool[i].id == i)
                ejectorPool[i].InternalUpdate(PowerOf(ejectorPool[i].pcId), time, null, null, null, consumeRegister);
        for (int i = 1; i < siloCursor; i++)
            if (siloPool[i].id == i)
                siloPool[i].InternalUpdate(PowerOf(siloPool[i].pcId), null, null, consumeRegister);
    }
}

public struct AssemblerComponent
{
    public int id;
    public int entityId;
    public int pcId;
    public int recipeId;
    public ERecipeType recipeType;
    public RecipeExecuteData recipeExecuteData;
    public int[] served;
    public int[] incServed;
    public int[] produced;
    public int[] needs;          // items a sorter may still bring (first six slots)
    public bool replicating;
    public int time;             // progress, 10000 per tick at 1x
    public int speed;            // 10000 = 1x

    public void SetRecipe(int recipeId, ERecipeType recipeType, RecipeExecuteData data)
    {
        this.recipeId = recipeId;
        this.recipeType = recipeType;
        recipeExecuteData = data;
        int n = data == null ? 0 : data.requires.Length;
        served = new int[n];
        incServed = new int[n];
        produced = new int[data == null ? 0 : data.products.Length];
        replicating = false;
        time = 0;
        UpdateNeeds();
    }

    public void UpdateNeeds()
    {
        if (needs == null) needs = new int[6];
        for (int i = 0; i < needs.Length; i++)
            needs[i] = recipeExecuteData != null && i < served.Length && served[i] < recipeExecuteData.requireCounts[i] * 2
                ? recipeExecuteData.requires[i] : 0;
    }

    // Starts a cycle when served covers requireCounts (taking the matching share of incServed),
    // advances by power, and adds the products to produced at the end of the cycle.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float InternalUpdate(float power, int[] productRegister, int[] consumeRegister)
    {
        RecipeExecuteData r = recipeExecuteData;
        if (power < 0.1f || r == null) return 0f;
        if (!replicating)
        {
            for (int i = 0; i < r.products.Length; i++)
                if (produced[i] >= r.productCounts[i] * 10) return 0f; // output full
            for (int i = 0; i < r.requires.Length; i++)
                if (served[i] < r.requireCounts[i]) return 0f;
            for (int i = 0; i < r.requires.Length; i++)
            {
                int n = r.requireCounts[i];
                incServed[i] -= FactorySystem.IncShare(incServed[i], served[i], n);
                served[i] -= n;
                consumeRegister[r.requires[i]] += n;
            }
            replicating = true;
            UpdateNeeds();
        }
        time += (int)(power * speed);
        if (time >= r.timeSpend * 10000)
        {
            time -= r.timeSpend * 10000;
            for (int i = 0; i < r.products.Length; i++)
            {
                produced[i] += r.productCounts[i];
                productRegister[r.products[i]] += r.productCounts[i];
            }
            replicating = false;
        }
        return power;
    }
}

public struct MinerComponent
{
    public int id;
    public int entityId;
    public int pcId;
    public EMinerType type;
    public EWorkState workstate;
    public int[] veins;
    public int veinCount;
    public int currentVeinIndex;
    public int productId;
    public int productCount;
    public int time;              // progress, 10000 per tick at 1x
    public int period;            // progress per ore
    public int speed;             // 10000 = 1x
    public float speedDamper;
    public int minimumVeinAmount;
    public double costFrac;
    public int insertTarget;      // entity id that receives the ore (0: kept for a collecting station)

    // Mines the current vein in proportion to power and pushes the ore to insertTarget with inc 0.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float InternalUpdate(PlanetFactory factory, VeinData[] veinPool, float miningCostRate, float miningDamageRate, float power, int[] productRegister)
    {
        if (power < 0.1f)
        {
            workstate = EWorkState.Idle;
            return 0f;
        }
        if (type == EMinerType.Vein && veinCount > 0 && productCount < 50)
        {
            workstate = EWorkState.Running;
            time += (int)(power * speed * speedDamper);
            if (time >= period)
            {
                time -= period;
                int veinId = veins[currentVeinIndex];
                if (veinId > 0 && veinPool[veinId].amount >= minimumVeinAmount)
                {
                    productId = veinPool[veinId].productId;
                    productCount++;
                    productRegister[productId]++;
                    costFrac += miningCostRate;
                    if (costFrac >= 1.0)
                    {
                        costFrac -= 1.0;
                        veinPool[veinId].amount--;
                    }
                }
                currentVeinIndex = (currentVeinIndex + 1) % veinCount;
            }
        }
        else
        {
            workstate = productCount >= 50 ? EWorkState.Full : EWorkState.Lack;
        }
        if (insertTarget > 0 && productCount > 0 && productId > 0)
        {
            byte remainInc;
            productCount -= factory.InsertInto(insertTarget, 0, productId, 1, 0, out remainInc);
        }
        return power;
    }
}

public struct FractionatorComponent
{
    public int id;
    public int entityId;
    public int pcId;
    public int belt0;             // product output belt
    public int belt1;             // fluid input belt
    public int belt2;             // fluid output belt
    public int fluidId;
    public int productId;
    public float produceProb;
    public float speed;           // fluid units per tick at 1x
    public float progress;
    public uint seed;
    public int fluidInputMax;
    public int fluidInputCount;
    public int fluidInputInc;
    public int productOutputMax;
    public int productOutputCount;
    public int productOutputTotal;
    public int fluidOutputMax;
    public int fluidOutputCount;
    public int fluidOutputInc;

    // Picks the product of the fractionation recipe whose input is needId.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRecipe(int needId, SignData[] signPool)
    {
        fluidId = needId;
        productId = 0;
        RecipeProto r = FindRecipe(needId);
        if (r != null) productId = r.Results[0];
        fluidInputCount = fluidInputInc = productOutputCount = fluidOutputCount = fluidOutputInc = 0;
        progress = 0f;
    }

    static RecipeProto FindRecipe(int needId)
    {
        if (LDB.recipes == null || needId <= 0) return null;
        foreach (RecipeProto r in LDB.recipes.dataArray)
            if (r != null && r.Type == ERecipeType.Fractionate && r.Items.Length > 0 && r.Items[0] == needId) return r;
        return null;
    }

    // Takes fluid from belt1, turns each processed unit into a product with produceProb (else the
    // fluid goes on to belt2), and puts products on belt0. The CargoTraffic receiver is local #3 and
    // productOutputTotal is written once, as the transpiler expects.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float InternalUpdate(PlanetFactory factory, float power, SignData[] signPool, int[] productRegister, int[] consumeRegister)
    {
        int picked = 0;
        int processed = 0;
        int share = 0;
        CargoTraffic cargoTraffic = factory.cargoTraffic;
        if (fluidId <= 0 || productId <= 0) return 0f;
        while (belt1 > 0 && fluidInputCount < fluidInputMax && picked < 4)
        {
            byte stack;
            byte inc;
            if (factory.PickFrom((uint)EFactoryIOTargetType.CargoPath | (uint)belt1, 0, fluidId, null, out stack, out inc) != fluidId) break;
            fluidInputCount += stack;
            fluidInputInc += inc;
            picked += stack;
        }
        if (power >= 0.1f) progress += power * speed;
        while (progress >= 1f && fluidInputCount > 0 && productOutputCount < productOutputMax && fluidOutputCount < fluidOutputMax)
        {
            progress -= 1f;
            processed++;
            seed = seed * 1103515245u + 12345u;
            share = FactorySystem.IncShare(fluidInputInc, fluidInputCount, 1);
            if ((seed >> 8) % 10000u < (uint)(produceProb * 10000f))
            {
                productOutputCount++;
                this.productOutputTotal = this.productOutputTotal + 1;
                productRegister[productId]++;
                consumeRegister[fluidId]++;
            }
            else
            {
                fluidOutputCount++;
                fluidOutputInc += share;
            }
            fluidInputInc -= share;
            fluidInputCount--;
        }
        if (progress >= 1f) progress = 1f;
        if (belt0 > 0 && productOutputCount > 0 && cargoTraffic.TryInsertItemAtHead(belt0, productId, 1, 0)) productOutputCount--;
        if (belt2 > 0 && fluidOutputCount > 0)
        {
            share = FactorySystem.IncShare(fluidOutputInc, fluidOutputCount, 1);
            byte remainInc;
            if (factory.InsertInto((uint)EFactoryIOTargetType.CargoPath | (uint)belt2, 0, fluidId, 1, (byte)share, out remainInc) > 0)
            {
                fluidOutputCount--;
                fluidOutputInc -= share;
            }
        }
        return processed > 0 ? power : 0f;
    }
}

public struct LabComponent
{
    public int id;
    public int entityId;
    public int pcId;
    public bool researchMode;
    public float hashBuffer;
    public long hashTotal;        // hashes this lab has uploaded

    // Research progresses in proportion to power: power * researchSpeed hashes per tick.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public uint InternalUpdateResearch(float power, float researchSpeed, int[] consumeRegister, ref TechState ts,
        ref int techHashedThisFrame, ref long uMatrixPoint, ref long hashRegister)
    {
        // This stub uses up no matrices: consumeRegister and uMatrixPoint are passed in but never
        // touched, so research only adds hashes. In the game, labs use up matrix items as they
        // research.
        if (power < 0.1f || ts.unlocked) return 0u;
        hashBuffer += power * researchSpeed;
        int hashes = (int)hashBuffer;
        hashBuffer -= hashes;
        hashTotal += hashes;
        ts.hashUploaded += hashes;
        techHashedThisFrame += hashes;
        hashRegister += hashes;
        if (ts.hashNeeded > 0 && ts.hashUploaded >= ts.hashNeeded) ts.unlocked = true;
        return (uint)hashes;
    }
}

public struct EjectorComponent
{
    public int id;
    public int entityId;
    public int planetId;
    public int pcId;
    public int bulletId;
    public int bulletCount;
    public int bulletInc;
    public int time;              // charge progress, 10000 per tick at 1x
    public int chargeSpend;       // progress per launch
    public long launchCount;

    // Charges in proportion to power and launches one bullet when charged.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalUpdate(float power, long dt, DysonSwarm swarm, AstroData[] astroPoses, AnimData[] animPool, int[] consumeRegister)
    {
        // The swarm, astroPoses and animPool arguments are ignored, so a launch here only removes
        // one bullet and increments launchCount. In the game, a launched sail joins the Dyson
        // swarm.
        if (power < 0.1f) return;
        if (bulletCount <= 0) { time = 0; return; }
        time += (int)(power * 10000f);
        if (time < chargeSpend) return;
        time -= chargeSpend;
        bulletInc -= FactorySystem.IncShare(bulletInc, bulletCount, 1);
        bulletCount--;
        consumeRegister[bulletId]++;
        launchCount++;
    }
}

public struct SiloComponent
{
    public int id;
    public int entityId;
    public int planetId;
    public int pcId;
    public int bulletId;
    public int bulletCount;
    public int bulletInc;
    public int time;
    public int chargeSpend;
    public long launchCount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalUpdate(float power, DysonSphere sphere, AnimData[] animPool, int[] consumeRegister)
    {
        // The sphere and animPool arguments are ignored, so a launch here only removes one bullet
        // and increments launchCount. In the game, a launched rocket builds onto the Dyson sphere.
        if (power < 0.1f) return;
        if (bulletCount <= 0) { time = 0; return; }
        time += (int)(power * 10000f);
        if (time < chargeSpend) return;
        time -= chargeSpend;
        bulletInc -= FactorySystem.IncShare(bulletInc, bulletCount, 1);
        bulletCount--;
        consumeRegister[bulletId]++;
        launchCount++;
    }
}

public struct StationStore
{
    public int itemId;
    public int count;
    public int inc;
    public int max;
}

public class StationComponent
{
    public int id;
    public int entityId;
    public int planetId;
    public int pcId;
    public int minerId;           // > 0: a vein collector fed by this miner of the factory
    public StationStore[] storage;
    public long energy;
    public long energyMax;
    public long energyPerTick;    // charge rate the player set

    // Asks the grid for the charge this tick: energyPerTick while there is room, the room when less.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPCState(PowerConsumerComponent[] pcPool)
    {
        long room = energyMax - energy;
        pcPool[pcId].requiredEnergy = room <= 0 ? 0 : (room < energyPerTick ? room : energyPerTick);
    }

    // Moves what the collector's miner dug into storage slot 0 (inc unchanged).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVeinCollection(PlanetFactory factory, int[] productRegister)
    {
        if (minerId <= 0 || storage == null || storage.Length == 0) return;
        MinerComponent[] pool = factory.factorySystem.minerPool;
        int n = pool[minerId].productCount;
        if (n <= 0) return;
        int item = pool[minerId].productId;
        if (storage[0].itemId == 0) storage[0].itemId = item;
        if (storage[0].itemId != item) return;
        if (storage[0].max > 0 && storage[0].count + n > storage[0].max) n = storage[0].max - storage[0].count;
        if (n <= 0) return;
        storage[0].count += n;
        pool[minerId].productCount -= n;
    }

    public int AddItem(int itemId, int count, int inc)
    {
        for (int i = 0; i < storage.Length; i++)
        {
            if (storage[i].itemId != itemId) continue;
            if (storage[i].max > 0 && storage[i].count + count > storage[i].max) return 0;
            storage[i].count += count;
            storage[i].inc += inc;
            return count;
        }
        return 0;
    }

    public int TakeOne(int filter, int[] needs, out int inc)
    {
        inc = 0;
        for (int i = 0; i < storage.Length; i++)
        {
            int item = storage[i].itemId;
            if (item <= 0 || storage[i].count <= 0 || (filter != 0 && filter != item) || !FactorySystem.NeedsMatch(needs, item)) continue;
            inc = FactorySystem.IncShare(storage[i].inc, storage[i].count, 1);
            storage[i].inc -= inc;
            storage[i].count--;
            return item;
        }
        return 0;
    }
}

// Holds the planet's stations and runs vein collection each tick.
public class PlanetTransport
{
    public PlanetFactory factory;
    public StationComponent[] stationPool = new StationComponent[8];
    public int stationCursor = 1;

    public PlanetTransport(PlanetFactory factory) { this.factory = factory; }

    public int NewStationComponent(int entityId, int pcId, int storeCount, int storeMax, long energyMax, long energyPerTick, int minerId)
    {
        FactorySystem.Grow(ref stationPool, stationCursor);
        int id = stationCursor++;
        StationComponent s = new StationComponent
        {
            id = id, entityId = entityId, planetId = factory.planetId, pcId = pcId, minerId = minerId,
            storage = new StationStore[storeCount], energyMax = energyMax, energyPerTick = energyPerTick,
        };
        for (int i = 0; i < storeCount; i++) s.storage[i].max = storeMax;
        stationPool[id] = s;
        return id;
    }

    public void GameTick(long time)
    {
        for (int i = 1; i < stationCursor; i++)
            if (stationPool[i] != null && stationPool[i].id == i && stationPool[i].minerId > 0)
                stationPool[i].UpdateVeinCollection(factory, factory.factorySystem.productRegister);
    }
}

public enum ETurretType { Gauss = 0, Laser = 1, Cannon = 2, Plasma = 3, Missile = 4, LocalPlasma = 5 }

public struct TurretComponent
{
    public int id;
    public int entityId;
    public int pcId;
    public ETurretType type;
    public float roundFire;       // cooldown progress, 1 per tick at full power
    public float roundInterval;   // ticks between shots at full power
    public long shotCount;

    void Fire(float power)
    {
        // Every Shoot_* method comes down to this cooldown counter. No target is sought, and the
        // factory, pdesc, consumeRegister, enemyPool and combatUpgradeData arguments go unused. In
        // the game, turrets attack enemies.
        if (power < 0.1f) return;
        roundFire += power;
        if (roundFire < roundInterval) return;
        roundFire -= roundInterval;
        shotCount++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot_Gauss(PlanetFactory factory, PrefabDesc pdesc, int[] consumeRegister, float power, long gameTick, ref CombatUpgradeData combatUpgradeData) { Fire(power); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot_Laser(PlanetFactory factory, PrefabDesc pdesc, int[] consumeRegister, float power, long gameTick, ref CombatUpgradeData combatUpgradeData) { Fire(power); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot_Cannon(PlanetFactory factory, PrefabDesc pdesc, int[] consumeRegister, float power, long gameTick, ref CombatUpgradeData combatUpgradeData) { Fire(power); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot_LocalPlasma(PlanetFactory factory, PrefabDesc pdesc, int[] consumeRegister, float power, long gameTick, ref CombatUpgradeData combatUpgradeData) { Fire(power); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot_Plasma(PlanetFactory factory, EnemyData[] enemyPool, PrefabDesc pdesc, int[] consumeRegister, float power, long gameTick, ref CombatUpgradeData combatUpgradeData) { Fire(power); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot_Missile(PlanetFactory factory, EnemyData[] enemyPool, PrefabDesc pdesc, int[] consumeRegister, float power, long gameTick, ref CombatUpgradeData combatUpgradeData) { Fire(power); }
}

// Holds the planet's turrets; each tick every turret runs the Shoot_* of its type.
public class DefenseSystem
{
    public PlanetFactory factory;
    public TurretComponent[] turretPool = new TurretComponent[8];
    public int turretCursor = 1;
    public EnemyData[] enemyPool = new EnemyData[1];
    public CombatUpgradeData combatUpgradeData = new CombatUpgradeData { damageScale = 1f };

    public DefenseSystem(PlanetFactory factory) { this.factory = factory; }

    public int NewTurretComponent(int entityId, int pcId, ETurretType type, float roundInterval)
    {
        FactorySystem.Grow(ref turretPool, turretCursor);
        int id = turretCursor++;
        turretPool[id] = new TurretComponent { id = id, entityId = entityId, pcId = pcId, type = type, roundInterval = roundInterval };
        return id;
    }

    public void GameTick(long time)
    {
        int[] reg = factory.factorySystem.consumeRegister;
        for (int i = 1; i < turretCursor; i++)
        {
            if (turretPool[i].id != i) continue;
            float power = factory.powerSystem == null ? 1f : factory.powerSystem.ConsumerRatio(turretPool[i].pcId);
            ItemProto proto = LDB.items.Select(factory.entityPool[turretPool[i].entityId].protoId);
            PrefabDesc pd = proto == null ? null : proto.prefabDesc;
            switch (turretPool[i].type)
            {
                case ETurretType.Gauss: turretPool[i].Shoot_Gauss(factory, pd, reg, power, time, ref combatUpgradeData); break;
                case ETurretType.Laser: turretPool[i].Shoot_Laser(factory, pd, reg, power, time, ref combatUpgradeData); break;
                case ETurretType.Cannon: turretPool[i].Shoot_Cannon(factory, pd, reg, power, time, ref combatUpgradeData); break;
                case ETurretType.LocalPlasma: turretPool[i].Shoot_LocalPlasma(factory, pd, reg, power, time, ref combatUpgradeData); break;
                case ETurretType.Plasma: turretPool[i].Shoot_Plasma(factory, enemyPool, pd, reg, power, time, ref combatUpgradeData); break;
                case ETurretType.Missile: turretPool[i].Shoot_Missile(factory, enemyPool, pd, reg, power, time, ref combatUpgradeData); break;
            }
        }
    }
}
