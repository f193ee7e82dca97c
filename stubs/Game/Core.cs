// Stand-in for the game's Assembly-CSharp (global namespace): LDB, Proto, ProtoSet, ItemProtoSet,
// RecipeProtoSet, ItemProto, RecipeProto, PrefabDesc, GameMain, GameDesc, GameData, GameSave,
// GalaxyData, PlanetData, PlanetAuxData, FactoryModel, PlanetFactory (entities, prebuilds, storage,
// construction and skill systems), EntityData, PrebuildData, Mutex, FactoryStorage, StorageComponent
// (+ GRID), EStorageType, DataPool, ConstructionSystem, ConstructStat, SkillSystem, CombatStat,
// Player, Mecha, PlayerController, VFInput. Plain working replacement written from src/'s use; not
// the game's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class LDB
{
    public static ItemProtoSet items;       // null until Load
    public static RecipeProtoSet recipes;

    // Host-facing: fills the tables from the plain data in Items.cs.
    public static void Load()
    {
        ItemProtoSet i = new ItemProtoSet();
        i.Init(GameTables.Items());
        RecipeProtoSet r = new RecipeProtoSet();
        r.Init(GameTables.Recipes());
        recipes = r;
        items = i;
        StorageComponent.LoadStatic();
    }
}

public class Proto
{
    public int ID;
    public string Name;
    public string name { get { return Name; } }
}

public class ProtoSet<T> : UnityEngine.Object where T : Proto
{
    public T[] dataArray;
    private readonly Dictionary<int, int> indices = new Dictionary<int, int>();

    public void Init(T[] data)
    {
        dataArray = data;
        indices.Clear();
        for (int i = 0; i < data.Length; i++) indices[data[i].ID] = i;
    }

    public T Select(int id)
    {
        int i;
        return indices.TryGetValue(id, out i) ? dataArray[i] : null;
    }
}

public class ItemProtoSet : ProtoSet<ItemProto> { }

public class RecipeProtoSet : ProtoSet<RecipeProto> { }

public class ItemProto : Proto
{
    public EItemType Type;
    public int StackSize;
    public bool CanBuild;
    public int index;              // sort position
    public int Ability;            // proliferator: points per spray, 0 otherwise
    public PrefabDesc prefabDesc;  // buildings only
}

public class RecipeProto : Proto
{
    public ERecipeType Type;
    public int[] Items;
    public int[] ItemCounts;
    public int[] Results;
    public int[] ResultCounts;
    public int TimeSpend;          // ticks
}

// Building data of an item (null for non-buildings).
public class PrefabDesc
{
    public int modelIndex;
    public Vector3 selectCenter;
    public Vector3 selectSize;
    public float roughRadius;
    public bool isBelt;
    public int beltSpeed;
    public bool isInserter;
    public int inserterSTT;
    public bool isSplitter;
    public bool isStorage;
    public int storageCol;
    public int storageRow;
    public bool isStation;
    public int stationMaxItemKinds;
    public int stationMaxItemCount;
    public long stationMaxEnergyAcc;
    public bool isAssembler;
    public ERecipeType assemblerRecipeType;
    public int assemblerSpeed;
    public bool isMiner;
    public EMinerType minerType;
    public int minerPeriod;
    public bool isFractionator;
    public float fracProduceProb;
    public bool isSpraycoater;
    public int incCapacity;
    public bool isLab;
    public bool isEjector;
    public bool isSilo;
    public int launchChargeSpend;
    public bool isTurret;
    public ETurretType turretType;
    public float turretRoundInterval;
    public bool isPowerNode;
    public float powerConnectDistance;
    public float powerCoverRadius;
    public bool isPowerGen;
    public int genKind;            // 0 fuel, 1 wind, 2 solar, 3 ray receiver, 4 geothermal
    public long genEnergyPerTick;
    public bool isPowerConsumer;
    public long workEnergyPerTick;
    public long idleEnergyPerTick;
}

public static class GameMain
{
    public static GameData data;
    public static PlanetData localPlanet;
    public static Player mainPlayer;
    public static long gameTick;
}

public class GameDesc
{
    public int galaxySeed;
}

public class GalaxyData
{
    public int seed;
    public PlanetData[] planets;

    public PlanetData PlanetById(int planetId)
    {
        if (planets == null) return null;
        for (int i = 0; i < planets.Length; i++)
            if (planets[i] != null && planets[i].id == planetId) return planets[i];
        return null;
    }
}

public class PlanetData
{
    public int id;
    public int index;
    public string name;
    public GalaxyData galaxy;
    public int factoryIndex = -1;
    public PlanetFactory factory;
    public bool factoryLoaded;
    public FactoryModel factoryModel;
}

public class PlanetAuxData { }

// The planet's building visuals; the stand-in has no renderer and only counts power node refreshes.
public class FactoryModel
{
    public int powerNodeRefreshes;
    public void RefreshPowerNodes() { powerNodeRefreshes++; }
}

public class GameData
{
    public const int SaveMagic = 0x44534753; // "SGSD"
    public const int PlanetCount = 2;

    public GameDesc gameDesc;
    public string gameName = "";
    public GalaxyData galaxy;
    public PlanetFactory[] factories;
    public int factoryCount;
    public PlanetData localPlanet;
    public Player mainPlayer;

    // A fresh galaxy: PlanetCount planets (ids 101..), each with an empty factory, and a player with
    // an empty package on the first one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool NewGame(GameDesc _gameDesc)
    {
        gameDesc = _gameDesc ?? new GameDesc();
        gameName = "";
        CreateGalaxy(gameDesc.galaxySeed);
        for (int i = 0; i < PlanetCount; i++)
            CreateFactory(galaxy.planets[i]).Init(this, galaxy.planets[i], i);
        localPlanet = galaxy.planets[0];
        mainPlayer = new Player(this, localPlanet);
        GameMain.data = this;
        GameMain.localPlanet = localPlanet;
        GameMain.mainPlayer = mainPlayer;
        GameMain.gameTick = 0;
        return true;
    }

    void CreateGalaxy(int seed)
    {
        galaxy = new GalaxyData { seed = seed, planets = new PlanetData[PlanetCount] };
        for (int i = 0; i < PlanetCount; i++)
            galaxy.planets[i] = new PlanetData { id = 101 + i, index = i, name = "Planet " + (101 + i), galaxy = galaxy };
        factories = new PlanetFactory[PlanetCount];
        factoryCount = 0;
    }

    PlanetFactory CreateFactory(PlanetData planet)
    {
        PlanetFactory f = new PlanetFactory();
        factories[factoryCount++] = f;
        return f;
    }

    // Host-facing: one game tick of every factory, then the player (actions and drones).
    public void GameTick(long time)
    {
        GameMain.gameTick = time;
        for (int i = 0; i < factoryCount; i++)
            if (factories[i] != null) factories[i].GameTick(time);
        if (mainPlayer != null) mainPlayer.GameTick(time);
    }

    // Writes the game state: seed, planets, factories (entities, storages, prebuilds) and the player.
    // The writer is left at the end of the game content.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Export(BinaryWriter w)
    {
        w.Write(SaveMagic);
        w.Write(1);
        w.Write(gameDesc == null ? 0 : gameDesc.galaxySeed);
        w.Write(GameMain.gameTick);
        w.Write(galaxy.planets.Length);
        for (int i = 0; i < galaxy.planets.Length; i++)
        {
            w.Write(galaxy.planets[i].name ?? "");
            w.Write(galaxy.planets[i].factoryIndex);
        }
        w.Write(factoryCount);
        for (int i = 0; i < factoryCount; i++) factories[i].Export(w);
        w.Write(localPlanet == null ? -1 : localPlanet.index);
        mainPlayer.Export(w);
    }

    // Reads exactly what Export wrote; the reader is left at the end of the game content.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Import(BinaryReader r)
    {
        if (r.ReadInt32() != SaveMagic || r.ReadInt32() != 1) throw new InvalidDataException("not a stand-in save");
        gameDesc = new GameDesc { galaxySeed = r.ReadInt32() };
        GameMain.gameTick = r.ReadInt64();
        int planetCount = r.ReadInt32();
        galaxy = new GalaxyData { seed = gameDesc.galaxySeed, planets = new PlanetData[planetCount] };
        int[] factoryOf = new int[planetCount];
        for (int i = 0; i < planetCount; i++)
        {
            galaxy.planets[i] = new PlanetData { id = 101 + i, index = i, name = r.ReadString(), galaxy = galaxy };
            factoryOf[i] = r.ReadInt32();
        }
        int count = r.ReadInt32();
        factories = new PlanetFactory[Math.Max(count, PlanetCount)];
        factoryCount = 0;
        for (int i = 0; i < count; i++)
        {
            PlanetData planet = null;
            for (int p = 0; p < planetCount; p++) if (factoryOf[p] == i) planet = galaxy.planets[p];
            PlanetFactory f = CreateFactory(planet);
            f.Init(this, planet, i);
            f.Import(r);
        }
        int local = r.ReadInt32();
        localPlanet = local >= 0 && local < planetCount ? galaxy.planets[local] : null;
        mainPlayer = new Player(this, localPlanet);
        mainPlayer.Import(r);
    }
}

// The game's save files: <saveFolder>/<name>.dsv holding GameData.Export.
public static class GameSave
{
    public const string SaveExt = ".dsv";
    /// <summary>
    /// In this stub saves go in a saves folder beside the running program; the game keeps its saves
    /// under the user's documents folder.
    /// </summary>
    public static string saveFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "saves");

    public static string SavePath(string saveName) { return Path.Combine(saveFolder, saveName + SaveExt); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SaveCurrentGame(string saveName)
    {
        GameData data = GameMain.data;
        if (data == null || string.IsNullOrEmpty(saveName)) return false;
        Directory.CreateDirectory(saveFolder);
        data.gameName = saveName;
        using (FileStream fs = new FileStream(SavePath(saveName), FileMode.Create, FileAccess.Write))
        using (BinaryWriter w = new BinaryWriter(fs))
        {
            data.Export(w);
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool LoadCurrentGame(string saveName)
    {
        if (string.IsNullOrEmpty(saveName) || !File.Exists(SavePath(saveName))) return false;
        GameData data = new GameData { gameName = saveName };
        try
        {
            using (FileStream fs = new FileStream(SavePath(saveName), FileMode.Open, FileAccess.Read))
            using (BinaryReader r = new BinaryReader(fs))
            {
                data.Import(r);
            }
        }
        catch (Exception e)
        {
            Debug.LogError("load failed: " + e.Message);
            return false;
        }
        GameMain.data = data;
        GameMain.localPlanet = data.localPlanet;
        GameMain.mainPlayer = data.mainPlayer;
        return true;
    }
}

public struct EntityData
{
    public int id;
    public int protoId;
    public Vector3 pos;
    public Quaternion rot;
    public int beltId;
    public int splitterId;
    public int storageId;
    public int inserterId;
    public int assemblerId;
    public int fractionatorId;
    public int minerId;
    public int labId;
    public int stationId;
    public int ejectorId;
    public int siloId;
    public int spraycoaterId;
    public int turretId;
    public int powerNodeId;
    public int powerGenId;
    public int powerConId;
    public int battleBaseId;
    public int combatStatId;
}

public struct PrebuildData
{
    public int id;
    public int protoId;
    public Vector3 pos;
    public Quaternion rot;
    public int itemRequired;       // items still to pay (0: paid, ready to build)
    public bool isDestroyed;
    public int paramCount;
    public int[] parameters;       // building settings (blueprint paste)
}

// Per-entity lock object.
public class Mutex
{
    public readonly int id;
    public Mutex(int id) { this.id = id; }
}

public class DataPool<T> where T : struct
{
    public T[] buffer;
    public int cursor = 1;
    public DataPool(int capacity) { buffer = new T[capacity]; }
}

public struct ConstructStat
{
    public int id;
    public int entityId;
}

public class ConstructionSystem
{
    public PlanetFactory factory;
    public DataPool<ConstructStat> constructStats = new DataPool<ConstructStat>(16);
    public ConstructionSystem(PlanetFactory factory) { this.factory = factory; }
}

public struct CombatStat
{
    public int id;
    public int objectId;
    public int hp;
    public int hpMax;
}

public class SkillSystem
{
    public PlanetFactory factory;
    public DataPool<CombatStat> combatStats = new DataPool<CombatStat>(16);
    public SkillSystem(PlanetFactory factory) { this.factory = factory; }
}

public partial class PlanetFactory
{
    public int index;
    public int planetId;
    public PlanetData planet;
    public GameData gameData;
    public EntityData[] entityPool;
    public int entityCursor = 1;
    public Mutex[] entityMutexs;
    public PrebuildData[] prebuildPool;
    public int prebuildCursor = 1;
    private readonly Stack<int> entityRecycle = new Stack<int>();
    private readonly Stack<int> prebuildRecycle = new Stack<int>();
    public FactoryStorage factoryStorage;
    public ConstructionSystem constructionSystem;
    public SkillSystem skillSystem;

    public void Init(GameData data, PlanetData planet, int index)
    {
        gameData = data;
        this.planet = planet;
        this.index = index;
        planetId = planet == null ? 0 : planet.id;
        entityPool = new EntityData[64];
        entityMutexs = new Mutex[64];
        for (int i = 0; i < entityMutexs.Length; i++) entityMutexs[i] = new Mutex(i);
        prebuildPool = new PrebuildData[64];
        factoryStorage = new FactoryStorage(this);
        constructionSystem = new ConstructionSystem(this);
        skillSystem = new SkillSystem(this);
        if (planet != null)
        {
            planet.factory = this;
            planet.factoryIndex = index;
            planet.factoryLoaded = true;
            planet.factoryModel = new FactoryModel();
        }
        InitSimSystems();
    }

    int NewEntityId()
    {
        int id = entityRecycle.Count > 0 ? entityRecycle.Pop() : entityCursor++;
        GrowEntities(id);
        return id;
    }

    void GrowEntities(int id)
    {
        int old = entityPool.Length;
        if (id < old) return;
        int n = old;
        while (n <= id) n *= 2;
        Array.Resize(ref entityPool, n);
        Array.Resize(ref entityMutexs, n);
        for (int i = old; i < n; i++) entityMutexs[i] = new Mutex(i);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AddPrebuildDataWithComponents(PrebuildData prebuild)
    {
        int id = prebuildRecycle.Count > 0 ? prebuildRecycle.Pop() : prebuildCursor++;
        if (id >= prebuildPool.Length) Array.Resize(ref prebuildPool, prebuildPool.Length * 2);
        prebuild.id = id;
        prebuildPool[id] = prebuild;
        return id;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePrebuildWithComponents(int id)
    {
        if (id <= 0 || id >= prebuildCursor || prebuildPool[id].id != id) return;
        prebuildPool[id] = default(PrebuildData);
        prebuildRecycle.Push(id);
    }

    // Change 3: items were paid to the prebuild. No listeners in the stand-in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NotifyPrebuildChange(int prebuildId, int change) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AddEntityDataWithComponents(EntityData entity, int prebuildId)
    {
        int id = NewEntityId();
        entity.id = id;
        entityPool[id] = entity;
        CreateComponents(id);
        return id;
    }

    // The components a building's prefab needs without wiring; inserters, miners, fractionators and
    // coaters are wired by whoever places them (their New*Component calls take the targets).
    void CreateComponents(int id)
    {
        ItemProto proto = LDB.items == null ? null : LDB.items.Select(entityPool[id].protoId);
        PrefabDesc d = proto == null ? null : proto.prefabDesc;
        if (d == null) return;
        ref EntityData e = ref entityPool[id];
        if (d.isStorage) e.storageId = factoryStorage.NewStorageComponent(id, d.storageCol * d.storageRow);
        if (d.isPowerNode) e.powerNodeId = powerSystem.NewNodeComponent(id, d.powerConnectDistance, d.powerCoverRadius);
        if (d.isPowerGen) e.powerGenId = powerSystem.NewGeneratorComponent(id, d.genEnergyPerTick, d.genKind == 1, d.genKind == 2, d.genKind == 3, d.genKind == 4);
        if (d.isPowerConsumer) e.powerConId = powerSystem.NewConsumerComponent(id, d.workEnergyPerTick, d.idleEnergyPerTick);
        if (d.isBelt) e.beltId = cargoTraffic.NewBeltComponent(id, d.beltSpeed);
        if (d.isSplitter) e.splitterId = cargoTraffic.NewSplitterComponent(id);
        if (d.isAssembler)
        {
            e.assemblerId = factorySystem.NewAssemblerComponent(id, d.assemblerSpeed);
            factorySystem.assemblerPool[e.assemblerId].pcId = e.powerConId;
        }
        if (d.isLab)
        {
            e.labId = factorySystem.NewLabComponent(id);
            factorySystem.labPool[e.labId].pcId = e.powerConId;
        }
        if (d.isEjector)
        {
            e.ejectorId = factorySystem.NewEjectorComponent(id, 1137, d.launchChargeSpend);
            factorySystem.ejectorPool[e.ejectorId].pcId = e.powerConId;
        }
        if (d.isSilo)
        {
            e.siloId = factorySystem.NewSiloComponent(id, 1139, d.launchChargeSpend);
            factorySystem.siloPool[e.siloId].pcId = e.powerConId;
        }
        if (d.isStation)
            e.stationId = transport.NewStationComponent(id, e.powerConId, d.stationMaxItemKinds, d.stationMaxItemCount, d.stationMaxEnergyAcc, d.workEnergyPerTick, 0);
        if (d.isTurret) e.turretId = defenseSystem.NewTurretComponent(id, e.powerConId, d.turretType, d.turretRoundInterval);
    }

    // Removes an entity; its components are cleared in their pools (slots stay unused).
    public void RemoveEntityWithComponents(int id)
    {
        if (id <= 0 || id >= entityCursor || entityPool[id].id != id) return;
        EntityData e = entityPool[id];
        if (e.storageId > 0) factoryStorage.RemoveStorageComponent(e.storageId);
        if (e.powerNodeId > 0) powerSystem.nodePool[e.powerNodeId] = default(PowerNodeComponent);
        if (e.powerGenId > 0) powerSystem.genPool[e.powerGenId] = default(PowerGeneratorComponent);
        if (e.powerConId > 0) powerSystem.consumerPool[e.powerConId] = default(PowerConsumerComponent);
        if (e.beltId > 0) cargoTraffic.beltPool[e.beltId] = default(BeltComponent);
        if (e.splitterId > 0) cargoTraffic.splitterPool[e.splitterId] = default(SplitterComponent);
        if (e.spraycoaterId > 0) cargoTraffic.spraycoaterPool[e.spraycoaterId] = default(SpraycoaterComponent);
        if (e.inserterId > 0) factorySystem.inserterPool[e.inserterId] = default(InserterComponent);
        if (e.assemblerId > 0) factorySystem.assemblerPool[e.assemblerId] = default(AssemblerComponent);
        if (e.minerId > 0) factorySystem.minerPool[e.minerId] = default(MinerComponent);
        if (e.fractionatorId > 0) factorySystem.fractionatorPool[e.fractionatorId] = default(FractionatorComponent);
        if (e.labId > 0) factorySystem.labPool[e.labId] = default(LabComponent);
        if (e.ejectorId > 0) factorySystem.ejectorPool[e.ejectorId] = default(EjectorComponent);
        if (e.siloId > 0) factorySystem.siloPool[e.siloId] = default(SiloComponent);
        if (e.stationId > 0) transport.stationPool[e.stationId] = null;
        if (e.turretId > 0) defenseSystem.turretPool[e.turretId] = default(TurretComponent);
        entityPool[id] = default(EntityData);
        entityRecycle.Push(id);
    }

    // Turns a prebuild the caller has paid for into a building: the entity takes the prebuild's proto
    // and place, the prebuild's settings are applied, and the prebuild is removed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuildFinally(Player player, int prebuildId, bool autoRefresh, bool flattenTerrain)
    {
        if (prebuildId <= 0 || prebuildId >= prebuildCursor) return;
        PrebuildData pb = prebuildPool[prebuildId];
        if (pb.id != prebuildId || pb.isDestroyed) return;
        EntityData entity = new EntityData { protoId = pb.protoId, pos = pb.pos, rot = pb.rot };
        int entityId = AddEntityDataWithComponents(entity, prebuildId);
        if (pb.parameters != null && pb.paramCount > 0)
            BuildingParameters.ApplyPrebuildParametersToEntity(entityId, 0, 0, pb.parameters, null, this);
        RemovePrebuildWithComponents(prebuildId);
    }

    // Removes a building (objId > 0) or a prebuild (objId < 0) from the factory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DismantleFinally(Player player, int objId)
    {
        if (objId > 0) RemoveEntityWithComponents(objId);
        else if (objId < 0) RemovePrebuildWithComponents(-objId);
    }

    // Copies / pastes a building's settings through the shared clipboard.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyBuildingSetting(int objectId)
    {
        BuildingParameters.clipboard.CopyFromFactoryObject(objectId, this, false, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PasteBuildingSetting(int objectId)
    {
        BuildingParameters.clipboard.PasteToFactoryObject(objectId, this);
    }

    /// <summary>
    /// For each live entity, only its proto, position and storage grids are written. Import
    /// rebuilds the components from the prefab, with identity rotation for entities and prebuilds
    /// alike. As a result, recipes, filters and other component state are lost across a save in
    /// this stub, while the game's save keeps them.
    /// </summary>
    public void Export(BinaryWriter w)
    {
        w.Write(entityCursor);
        for (int i = 1; i < entityCursor; i++)
        {
            EntityData e = entityPool[i];
            w.Write(e.id == i);
            if (e.id != i) continue;
            w.Write(e.protoId);
            WriteVector(w, e.pos);
            if (e.storageId > 0) factoryStorage.storagePool[e.storageId].Export(w);
        }
        w.Write(prebuildCursor);
        for (int i = 1; i < prebuildCursor; i++)
        {
            PrebuildData p = prebuildPool[i];
            w.Write(p.id == i);
            if (p.id != i) continue;
            w.Write(p.protoId);
            WriteVector(w, p.pos);
            w.Write(p.itemRequired);
            w.Write(p.isDestroyed);
            w.Write(p.parameters == null ? 0 : p.paramCount);
            for (int k = 0; p.parameters != null && k < p.paramCount; k++) w.Write(p.parameters[k]);
        }
    }

    public void Import(BinaryReader r)
    {
        int cursor = r.ReadInt32();
        GrowEntities(cursor);
        entityCursor = cursor;
        for (int i = 1; i < cursor; i++)
        {
            if (!r.ReadBoolean())
            {
                entityRecycle.Push(i);
                continue;
            }
            entityPool[i] = new EntityData { id = i, protoId = r.ReadInt32(), pos = ReadVector(r), rot = Quaternion.identity };
            CreateComponents(i);
            if (entityPool[i].storageId > 0) factoryStorage.storagePool[entityPool[i].storageId].Import(r);
        }
        prebuildCursor = r.ReadInt32();
        while (prebuildPool.Length <= prebuildCursor) Array.Resize(ref prebuildPool, prebuildPool.Length * 2);
        for (int i = 1; i < prebuildCursor; i++)
        {
            if (!r.ReadBoolean())
            {
                prebuildRecycle.Push(i);
                continue;
            }
            PrebuildData p = new PrebuildData { id = i, protoId = r.ReadInt32(), pos = ReadVector(r), rot = Quaternion.identity };
            p.itemRequired = r.ReadInt32();
            p.isDestroyed = r.ReadBoolean();
            p.paramCount = r.ReadInt32();
            p.parameters = p.paramCount > 0 ? new int[p.paramCount] : null;
            for (int k = 0; k < p.paramCount; k++) p.parameters[k] = r.ReadInt32();
            prebuildPool[i] = p;
        }
    }

    static void WriteVector(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }

    static Vector3 ReadVector(BinaryReader r) { return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
}

public class FactoryStorage
{
    public PlanetFactory factory;
    public StorageComponent[] storagePool = new StorageComponent[8];
    public int storageCursor = 1;

    public FactoryStorage(PlanetFactory factory) { this.factory = factory; }

    public int NewStorageComponent(int entityId, int size)
    {
        if (storageCursor >= storagePool.Length) Array.Resize(ref storagePool, storagePool.Length * 2);
        int id = storageCursor++;
        storagePool[id] = new StorageComponent(size) { id = id, entityId = entityId };
        return id;
    }

    public void RemoveStorageComponent(int id)
    {
        if (id > 0 && id < storageCursor) storagePool[id] = null;
    }

    // A box built on top of another: links the two and points every box of the stack at its top.
    public void StackStorage(int lowerId, int upperId)
    {
        StorageComponent lower = storagePool[lowerId], upper = storagePool[upperId];
        lower.nextStorage = upper;
        upper.previousStorage = lower;
        StorageComponent s = lower, top = upper;
        while (s.previousStorage != null) s = s.previousStorage;
        while (top.nextStorage != null) top = top.nextStorage;
        for (; s != null; s = s.nextStorage) s.topStorage = top;
    }
}

public enum EStorageType { Default = 0, Fuel = 1, Filtered = 2, Ammo = 3, Bomb = 4, Fighter = 5 }

public class StorageComponent
{
    public struct GRID
    {
        public int itemId;
        public int filter;
        public int count;
        public int stackSize;
        public int inc;
    }

    public static int[] itemStackCount;   // stack size per item id

    public int id;
    public int entityId;
    public EStorageType type;
    public bool isPlayerInventory;
    public int size;
    public int bans;                      // tail grids closed to "useBan" callers
    public GRID[] grids;
    public int searchStart;
    public int lastEmptyItem = -1;
    public int lastFullItem = -1;
    public StorageComponent topStorage;      // stacked boxes: the top one, and the one below each
    public StorageComponent previousStorage;
    public StorageComponent nextStorage;

    public event Action onStorageChange;
    public event Action onStorageSizeChange;

    public StorageComponent(int _size)
    {
        size = _size;
        grids = new GRID[_size];
        topStorage = this;
    }

    public static void LoadStatic()
    {
        itemStackCount = new int[12000];
        for (int i = 0; i < itemStackCount.Length; i++) itemStackCount[i] = 1000;
        foreach (ItemProto p in LDB.items.dataArray)
            if (p.ID > 0 && p.ID < itemStackCount.Length && p.StackSize > 0) itemStackCount[p.ID] = p.StackSize;
    }

    static int StackOf(int itemId)
    {
        return itemStackCount != null && itemId > 0 && itemId < itemStackCount.Length ? itemStackCount[itemId] : 1000;
    }

    // Takes p of n items holding m inc points; returns the points taken (remainder goes first).
    public static int SplitInc(ref int n, ref int m, int p)
    {
        if (n <= 0 || p <= 0) return 0;
        int perItem = m / n;
        int remainder = m - perItem * n;
        n -= p;
        remainder -= n;
        int taken = remainder > 0 ? perItem * p + remainder : perItem * p;
        m -= taken;
        return taken;
    }

    public void NotifyStorageChange()
    {
        if (onStorageChange != null) onStorageChange();
    }

    public void SetSize(int newSize)
    {
        if (newSize < 0) newSize = 0;
        if (newSize != grids.Length) Array.Resize(ref grids, newSize);
        size = newSize;
        if (bans > size) bans = size;
        if (onStorageSizeChange != null) onStorageSizeChange();
    }

    public void SetBans(int _bans)
    {
        bans = _bans < 0 ? 0 : (_bans > size ? size : _bans);
    }

    public void ResetOptimizationFlags()
    {
        searchStart = 0;
        lastEmptyItem = -1;
        lastFullItem = -1;
    }

    public void Clear()
    {
        for (int i = 0; i < grids.Length; i++)
        {
            grids[i].itemId = grids[i].filter;
            grids[i].count = 0;
            grids[i].inc = 0;
            grids[i].stackSize = grids[i].filter != 0 ? StackOf(grids[i].filter) : 0;
        }
    }

    public int GetItemCount(int itemId)
    {
        int n = 0;
        for (int i = 0; i < size && i < grids.Length; i++)
            if (grids[i].itemId == itemId) n += grids[i].count;
        return n;
    }

    // Fills stacks of itemId first, then empty grids; returns the count added.
    int AddCore(int itemId, int count, int inc, out int remainInc, bool useBan)
    {
        remainInc = inc;
        if (itemId <= 0 || count <= 0) return 0;
        int limit = Math.Min(useBan ? size - bans : size, grids.Length);
        int remaining = count;
        for (int pass = 0; pass < 2 && remaining > 0; pass++)
        {
            for (int i = 0; i < limit && remaining > 0; i++)
            {
                if (pass == 1 && grids[i].itemId == 0 && (grids[i].filter == 0 || grids[i].filter == itemId))
                {
                    grids[i].itemId = itemId;
                    grids[i].stackSize = StackOf(itemId);
                }
                if (grids[i].itemId != itemId) continue;
                if (grids[i].stackSize <= 0) grids[i].stackSize = StackOf(itemId);
                int n = Math.Min(grids[i].stackSize - grids[i].count, remaining);
                if (n <= 0) continue;
                grids[i].inc += SplitInc(ref remaining, ref remainInc, n);
                grids[i].count += n;
            }
        }
        for (int i = 0; i < limit; i++)   // a grid claimed but left empty goes back
            if (grids[i].count == 0 && grids[i].itemId == itemId && grids[i].filter == 0) { grids[i].itemId = 0; grids[i].stackSize = 0; }
        if (remaining < count)
        {
            lastEmptyItem = -1;
            NotifyStorageChange();
        }
        return count - remaining;
    }

    public int AddItem(int itemId, int count, int inc, out int remainInc, bool useBan = false)
    {
        return AddCore(itemId, count, inc, out remainInc, useBan);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AddItemStacked(int itemId, int count, int inc, out int remainInc)
    {
        return AddCore(itemId, count, inc, out remainInc, false);
    }

    // Takes up to count of itemId from the tail grids backwards; count becomes the count taken and
    // inc their points.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeTailItems(ref int itemId, ref int count, out int inc, bool useBan)
    {
        inc = 0;
        if (itemId <= 0 || count <= 0)
        {
            count = 0;
            return;
        }
        int want = count;
        int taken = 0;
        for (int i = Math.Min(useBan ? size - bans : size, grids.Length) - 1; i >= 0 && taken < want; i--)
        {
            if (grids[i].itemId != itemId || grids[i].count <= 0) continue;
            int n = Math.Min(want - taken, grids[i].count);
            int c = grids[i].count;
            int m = grids[i].inc;
            inc += SplitInc(ref c, ref m, n);
            grids[i].count = c;
            grids[i].inc = m;
            taken += n;
            if (c == 0)
            {
                grids[i].itemId = grids[i].filter;
                grids[i].inc = 0;
                if (grids[i].filter == 0) grids[i].stackSize = 0;
            }
        }
        count = taken;
        if (taken > 0)
        {
            lastFullItem = -1;
            NotifyStorageChange();
        }
    }

    // Merges each item into full stacks ordered by the item table, keeping filtered grids in place.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Sort(bool raiseNotify)
    {
        List<int> order = new List<int>();
        Dictionary<int, int[]> totals = new Dictionary<int, int[]>();
        int n = Math.Min(size, grids.Length);
        for (int i = 0; i < n; i++)
        {
            if (grids[i].filter != 0 || grids[i].itemId <= 0 || grids[i].count <= 0) continue;
            int[] t;
            if (!totals.TryGetValue(grids[i].itemId, out t))
            {
                totals[grids[i].itemId] = t = new int[2];
                order.Add(grids[i].itemId);
            }
            t[0] += grids[i].count;
            t[1] += grids[i].inc;
        }
        order.Sort((a, b) => SortKey(a).CompareTo(SortKey(b)));
        for (int i = 0; i < n; i++)
            if (grids[i].filter == 0) grids[i] = default(GRID);
        int g = 0;
        foreach (int item in order)
        {
            int count = totals[item][0];
            int inc = totals[item][1];
            int stack = StackOf(item);
            while (count > 0)
            {
                while (g < n && grids[g].filter != 0) g++;
                if (g >= n) break;
                int c = Math.Min(stack, count);
                grids[g] = new GRID { itemId = item, count = c, stackSize = stack, inc = SplitInc(ref count, ref inc, c) };
                g++;
            }
        }
        ResetOptimizationFlags();
        if (raiseNotify) NotifyStorageChange();
    }

    static long SortKey(int itemId)
    {
        ItemProto p = LDB.items == null ? null : LDB.items.Select(itemId);
        return p == null ? 1000000L + itemId : p.index;
    }

    public void Export(BinaryWriter w)
    {
        w.Write((int)type);
        w.Write(size);
        w.Write(bans);
        for (int i = 0; i < size; i++)
        {
            w.Write(grids[i].itemId);
            w.Write(grids[i].filter);
            w.Write(grids[i].count);
            w.Write(grids[i].stackSize);
            w.Write(grids[i].inc);
        }
    }

    public void Import(BinaryReader r)
    {
        type = (EStorageType)r.ReadInt32();
        size = r.ReadInt32();
        bans = r.ReadInt32();
        grids = new GRID[size];
        for (int i = 0; i < size; i++)
            grids[i] = new GRID { itemId = r.ReadInt32(), filter = r.ReadInt32(), count = r.ReadInt32(), stackSize = r.ReadInt32(), inc = r.ReadInt32() };
    }
}

public class Mecha
{
    public StorageComponent reactorStorage = new StorageComponent(4) { type = EStorageType.Fuel };
    public StorageComponent warpStorage = new StorageComponent(1) { type = EStorageType.Filtered };
    public StorageComponent ammoStorage = new StorageComponent(3) { type = EStorageType.Ammo };
    public StorageComponent bombStorage = new StorageComponent(1) { type = EStorageType.Bomb };
    public StorageComponent fighterStorage = new StorageComponent(1) { type = EStorageType.Fighter };
    public ConstructionModuleComponent constructionModule = new ConstructionModuleComponent();

    public StorageComponent[] Storages()
    {
        return new StorageComponent[] { reactorStorage, warpStorage, ammoStorage, bombStorage, fighterStorage };
    }
}

public class Player
{
    /// <summary>
    /// In this stub the package always has this many grids; in the game, the package grows as
    /// research raises its size.
    /// </summary>
    public const int PackageSize = 60;

    public GameData gameData;
    public PlanetData planetData;
    public PlanetFactory factory;
    public Vector3 position;
    public StorageComponent package;
    public Mecha mecha = new Mecha();
    public PlayerController controller;
    public int inhandItemId;
    public int inhandItemCount;
    public int inhandItemInc;
    public int inhandGridIndex = -1;   // >= 0: the hand is a view of this package grid

    public Player(GameData data, PlanetData planet)
    {
        gameData = data;
        planetData = planet;
        factory = planet == null ? null : planet.factory;
        package = new StorageComponent(PackageSize) { isPlayerInventory = true };
        controller = new PlayerController(this);
    }

    // Host-facing: the player's frame: hand view sync, actions, then the mecha's drones.
    public void GameTick(long time)
    {
        RefreshHand();
        controller.GameTick(time);
        if (factory != null) mecha.constructionModule.GameTick(factory, this);
    }

    // Holds a package grid (a view: count and inc are the grid's), or loose items when gridIndex < 0.
    public void SetHandItems(int itemId, int itemCount, int gridIndex)
    {
        inhandGridIndex = -1;
        inhandItemId = itemId;
        inhandItemInc = 0;
        inhandItemCount = itemId > 0 ? itemCount : 0;
        if (itemId > 0 && gridIndex >= 0 && gridIndex < package.size && package.grids[gridIndex].itemId == itemId)
        {
            inhandGridIndex = gridIndex;
            inhandItemCount = package.grids[gridIndex].count;
            inhandItemInc = package.grids[gridIndex].inc;
        }
        if (inhandItemCount <= 0) ClearHand();
    }

    public void SetHandItemInc_Unsafe(int inc)
    {
        inhandItemInc = inc;
        if (inhandGridIndex >= 0) package.grids[inhandGridIndex].inc = inc;
    }

    void ClearHand()
    {
        inhandItemId = 0;
        inhandItemCount = 0;
        inhandItemInc = 0;
        inhandGridIndex = -1;
    }

    // Re-reads a viewed grid; when it no longer holds the item, the next grid holding it is viewed.
    public void RefreshHand()
    {
        if (inhandGridIndex < 0 || inhandItemId <= 0) return;
        int g = inhandGridIndex;
        if (g >= package.size || package.grids[g].itemId != inhandItemId || package.grids[g].count <= 0)
        {
            g = -1;
            for (int i = 0; i < package.size && g < 0; i++)
                if (package.grids[i].itemId == inhandItemId && package.grids[i].count > 0) g = i;
        }
        if (g < 0)
        {
            ClearHand();
            return;
        }
        inhandGridIndex = g;
        inhandItemCount = package.grids[g].count;
        inhandItemInc = package.grids[g].inc;
    }

    // Uses up to useCnt items from the hand; useInc gets their points. Returns the count used.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int UseHandItems(int useCnt, out int useInc)
    {
        useInc = 0;
        RefreshHand();
        if (inhandItemId <= 0 || inhandItemCount <= 0 || useCnt <= 0) return 0;
        int n = Math.Min(useCnt, inhandItemCount);
        int count = inhandItemCount;
        int inc = inhandItemInc;
        useInc = StorageComponent.SplitInc(ref count, ref inc, n);
        if (inhandGridIndex >= 0)
        {
            StorageComponent.GRID[] grids = package.grids;
            int g = inhandGridIndex;
            grids[g].count = count;
            grids[g].inc = inc;
            if (count == 0)
            {
                grids[g].itemId = grids[g].filter;
                if (grids[g].filter == 0) grids[g].stackSize = 0;
            }
            package.NotifyStorageChange();
            RefreshHand();
        }
        else
        {
            inhandItemCount = count;
            inhandItemInc = inc;
            if (count == 0) ClearHand();
        }
        return n;
    }

    // Adds items to the package; what does not fit would be thrown out as trash (not modelled).
    public int TryAddItemToPackage(int itemId, int count, int itemInc, bool throwTrash, int objId, bool showTip)
    {
        if (itemId <= 0 || count <= 0) return 0;
        int remainInc;
        int added = package.AddItemStacked(itemId, count, itemInc, out remainInc);
        RefreshHand();
        return added;
    }

    public void Export(BinaryWriter w)
    {
        package.Export(w);
        foreach (StorageComponent s in mecha.Storages()) s.Export(w);
        w.Write(inhandItemId);
        w.Write(inhandItemCount);
        w.Write(inhandItemInc);
        w.Write(inhandGridIndex);
    }

    public void Import(BinaryReader r)
    {
        package.Import(r);
        foreach (StorageComponent s in mecha.Storages()) s.Import(r);
        inhandItemId = r.ReadInt32();
        inhandItemCount = r.ReadInt32();
        inhandItemInc = r.ReadInt32();
        inhandGridIndex = r.ReadInt32();
    }
}

public class PlayerController
{
    public Player player;
    public PlayerAction_Build actionBuild;
    public PlayerAction_Inspect actionInspect;

    public PlayerController(Player player)
    {
        this.player = player;
        actionBuild = new PlayerAction_Build(player);
        actionInspect = new PlayerAction_Inspect(player);
    }

    public void GameTick(long time)
    {
        // In this stub only the inspect action runs each tick; the game's controller also runs
        // movement and its other player actions.
        actionInspect.GameTick(time);
    }
}

// The instant-construction switch (sandbox).
public static class VFInput
{
    public static bool instantConstruct;
}
