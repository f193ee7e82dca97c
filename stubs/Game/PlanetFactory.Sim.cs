// Stand-in for the game's Assembly-CSharp (global namespace): PlanetFactory, the simulation part
// (systems, veins, the factory tick, PickFrom / InsertInto). Plain working replacement written from
// src/'s use; not the game's code.
using System.Runtime.CompilerServices;

public partial class PlanetFactory
{
    public FactorySystem factorySystem;
    public PowerSystem powerSystem;
    public CargoTraffic cargoTraffic;
    public PlanetTransport transport;
    public DefenseSystem defenseSystem;
    public VeinData[] veinPool = new VeinData[8];
    public int veinCursor = 1;

    // Creates the simulation systems; call once planet and planetId are set.
    public void InitSimSystems()
    {
        factorySystem = new FactorySystem(this);
        powerSystem = new PowerSystem(this);
        cargoTraffic = new CargoTraffic(planet, this);
        transport = new PlanetTransport(this);
        defenseSystem = new DefenseSystem(this);
    }

    public int AddVeinData(int productId, int amount)
    {
        FactorySystem.Grow(ref veinPool, veinCursor);
        int id = veinCursor++;
        veinPool[id] = new VeinData { id = id, productId = productId, amount = amount, minerType = EMinerType.Vein };
        return id;
    }

    // One factory tick: power, factory components, sorters, belts, vein collection, turrets.
    public void GameTick(long time)
    {
        powerSystem.GameTick(time, true, false, 0);
        factorySystem.GameTick(time, true);
        factorySystem.GameTickInserters(time, true);
        cargoTraffic.GameTick(time);
        transport.GameTick(time);
        defenseSystem.GameTick(time);
    }

    // Picks one item (or a belt cargo) from a typed target: the top byte is the kind, the low three
    // bytes the pool index (Storage: the entity id). Returns the item id, 0 when nothing matches.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int PickFrom(uint ioTargetTypedId, int offset, int filter, int[] needs, out byte stack, out byte inc)
    {
        stack = 1;
        inc = 0;
        int id = (int)(ioTargetTypedId & 0xFFFFFFu);
        int takenInc = 0;
        int item = 0;
        switch ((EFactoryIOTargetType)(int)(ioTargetTypedId & 0xFF000000u))
        {
            case EFactoryIOTargetType.CargoPath:
                return cargoTraffic.PickItemFromBelt(id, offset, filter, needs, out stack, out inc);
            case EFactoryIOTargetType.Storage:
                item = PickFromStorage(id, filter, needs, out takenInc);
                break;
            case EFactoryIOTargetType.Assembler:
            {
                AssemblerComponent a = factorySystem.assemblerPool[id];
                if (a.id != id || a.recipeExecuteData == null) return 0;
                int[] products = a.recipeExecuteData.products;
                for (int i = 0; i < products.Length; i++)
                {
                    if (a.produced[i] <= 0 || (filter != 0 && filter != products[i]) || !FactorySystem.NeedsMatch(needs, products[i])) continue;
                    a.produced[i]--;
                    return products[i];
                }
                return 0;
            }
            case EFactoryIOTargetType.Station:
                item = transport.stationPool[id] == null ? 0 : transport.stationPool[id].TakeOne(filter, needs, out takenInc);
                break;
            case EFactoryIOTargetType.Ejector:
            {
                ref EjectorComponent e = ref factorySystem.ejectorPool[id];
                if (e.id != id || e.bulletCount <= 0 || (filter != 0 && filter != e.bulletId) || !FactorySystem.NeedsMatch(needs, e.bulletId)) return 0;
                takenInc = FactorySystem.IncShare(e.bulletInc, e.bulletCount, 1);
                e.bulletInc -= takenInc;
                e.bulletCount--;
                item = e.bulletId;
                break;
            }
            case EFactoryIOTargetType.Silo:
            {
                ref SiloComponent s = ref factorySystem.siloPool[id];
                if (s.id != id || s.bulletCount <= 0 || (filter != 0 && filter != s.bulletId) || !FactorySystem.NeedsMatch(needs, s.bulletId)) return 0;
                takenInc = FactorySystem.IncShare(s.bulletInc, s.bulletCount, 1);
                s.bulletInc -= takenInc;
                s.bulletCount--;
                item = s.bulletId;
                break;
            }
        }
        inc = (byte)takenInc;
        return item;
    }

    int PickFromStorage(int entityId, int filter, int[] needs, out int takenInc)
    {
        takenInc = 0;
        StorageComponent box = StorageOfEntity(entityId);
        // Stacked boxes: the pick starts at the top of the stack and goes down to this box.
        for (StorageComponent s = box == null ? null : box.topStorage; s != null; s = s == box ? null : s.previousStorage)
        {
            for (int g = s.size - 1; g >= 0; g--)
            {
                int item = s.grids[g].itemId;
                if (item <= 0 || s.grids[g].count <= 0 || (filter != 0 && filter != item) || !FactorySystem.NeedsMatch(needs, item)) continue;
                int count = 1;
                s.TakeTailItems(ref item, ref count, out takenInc, false);
                return count > 0 ? item : 0;
            }
        }
        return 0;
    }

    StorageComponent StorageOfEntity(int entityId)
    {
        if (entityId <= 0 || entityId >= entityPool.Length || factoryStorage == null) return null;
        int sid = entityPool[entityId].storageId;
        return sid > 0 && sid < factoryStorage.storagePool.Length ? factoryStorage.storagePool[sid] : null;
    }

    // Inserts into an entity: its belt, storage, assembler or station. Returns the count taken.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int InsertInto(int entityId, int offset, int itemId, byte itemCount, byte itemInc, out byte remainInc)
    {
        remainInc = itemInc;
        if (entityId <= 0 || entityId >= entityPool.Length) return 0;
        EntityData e = entityPool[entityId];
        if (e.beltId > 0) return InsertInto((uint)EFactoryIOTargetType.CargoPath | (uint)e.beltId, offset, itemId, itemCount, itemInc, out remainInc);
        if (e.storageId > 0) return InsertInto((uint)EFactoryIOTargetType.Storage | (uint)entityId, offset, itemId, itemCount, itemInc, out remainInc);
        if (e.assemblerId > 0) return InsertInto((uint)EFactoryIOTargetType.Assembler | (uint)e.assemblerId, offset, itemId, itemCount, itemInc, out remainInc);
        if (e.stationId > 0) return InsertInto((uint)EFactoryIOTargetType.Station | (uint)e.stationId, offset, itemId, itemCount, itemInc, out remainInc);
        return 0;
    }

    // Inserts into a typed target (same encoding as PickFrom). Returns the count taken; remainInc is
    // the inc left with the items not taken.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int InsertInto(uint ioTargetTypedId, int offset, int itemId, byte itemCount, byte itemInc, out byte remainInc)
    {
        remainInc = itemInc;
        int id = (int)(ioTargetTypedId & 0xFFFFFFu);
        int taken = 0;
        switch ((EFactoryIOTargetType)(int)(ioTargetTypedId & 0xFF000000u))
        {
            case EFactoryIOTargetType.CargoPath:
                taken = cargoTraffic.TryInsertItem(id, offset, itemId, itemCount, itemInc) ? itemCount : 0;
                break;
            case EFactoryIOTargetType.Storage:
            {
                StorageComponent s = StorageOfEntity(id);
                if (s == null) return 0;
                int remain;
                taken = s.AddItemStacked(itemId, itemCount, itemInc, out remain);
                remainInc = (byte)remain;
                return taken;
            }
            case EFactoryIOTargetType.Assembler:
            {
                ref AssemblerComponent a = ref factorySystem.assemblerPool[id];
                if (a.id != id || a.recipeExecuteData == null) return 0;
                int[] requires = a.recipeExecuteData.requires;
                for (int i = 0; i < requires.Length; i++)
                {
                    if (requires[i] != itemId || a.served[i] >= a.recipeExecuteData.requireCounts[i] * 4) continue;
                    a.served[i] += itemCount;
                    a.incServed[i] += itemInc;
                    a.UpdateNeeds();
                    taken = itemCount;
                    break;
                }
                break;
            }
            case EFactoryIOTargetType.Station:
                taken = transport.stationPool[id] == null ? 0 : transport.stationPool[id].AddItem(itemId, itemCount, itemInc);
                break;
            case EFactoryIOTargetType.Ejector:
            {
                ref EjectorComponent e = ref factorySystem.ejectorPool[id];
                if (e.id != id || e.bulletId != itemId || e.bulletCount >= 20) return 0;
                e.bulletCount += itemCount;
                e.bulletInc += itemInc;
                taken = itemCount;
                break;
            }
            case EFactoryIOTargetType.Silo:
            {
                ref SiloComponent s = ref factorySystem.siloPool[id];
                if (s.id != id || s.bulletId != itemId || s.bulletCount >= 20) return 0;
                s.bulletCount += itemCount;
                s.bulletInc += itemInc;
                taken = itemCount;
                break;
            }
            case EFactoryIOTargetType.PowerGen:
            {
                ref PowerGeneratorComponent g = ref powerSystem.genPool[id];
                if (g.id != id || g.wind || g.photovoltaic || g.gamma || g.geothermal || (g.fuelId != 0 && g.fuelId != itemId) || g.fuelCount >= 20) return 0;
                g.fuelId = itemId;
                g.fuelCount += itemCount;
                g.fuelInc += itemInc;
                taken = itemCount;
                break;
            }
        }
        if (taken > 0) remainInc = 0;
        return taken;
    }
}
