// Stand-in for the game's Assembly-CSharp (global namespace): PowerSystem, PowerGeneratorComponent,
// PowerNodeComponent, PowerConsumerComponent. Plain working replacement written from src/'s use; not
// the game's code. One grid per planet: every consumer is on network 1 and gets the share
// supply/demand (capped at 1) of what it asks for.
using System.Runtime.CompilerServices;

public struct PowerGeneratorComponent
{
    public int id;
    public int entityId;
    public bool wind;
    public bool photovoltaic;
    public bool gamma;
    public bool geothermal;       // none of the four: a fuel generator
    public long genEnergyPerTick;
    public long capacityCurrentTick;
    public int fuelId;
    public int fuelCount;
    public int fuelInc;
    public long fuelHeat;         // energy per fuel item
    public long fuelEnergy;       // energy left from burnt fuel

    [MethodImpl(MethodImplOptions.NoInlining)]
    public long EnergyCap_Fuel()
    {
        capacityCurrentTick = fuelCount > 0 || fuelEnergy > 0 ? genEnergyPerTick : 0;
        return capacityCurrentTick;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public long EnergyCap_Wind(float windStrength)
    {
        capacityCurrentTick = (long)(windStrength * genEnergyPerTick);
        return capacityCurrentTick;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public long EnergyCap_PV(float dx, float dy, float dz, float luminosity)
    {
        // The three direction arguments are ignored here, so a panel yields luminosity times its
        // rated energy however it faces. In the game, a panel's output also depends on where the
        // star stands relative to it.
        capacityCurrentTick = (long)(luminosity * genEnergyPerTick);
        return capacityCurrentTick;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public long EnergyCap_Gamma(float eff)
    {
        capacityCurrentTick = (long)(eff * genEnergyPerTick);
        return capacityCurrentTick;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public long EnergyCap_GTH()
    {
        capacityCurrentTick = genEnergyPerTick;
        return capacityCurrentTick;
    }

    // Delivers energy; a fuel generator burns fuel items for it.
    public void Generate(long energy)
    {
        if (wind || photovoltaic || gamma || geothermal) return;
        fuelEnergy -= energy;
        while (fuelEnergy <= 0 && fuelCount > 0)
        {
            fuelInc -= FactorySystem.IncShare(fuelInc, fuelCount, 1);
            fuelCount--;
            fuelEnergy += fuelHeat;
        }
        if (fuelEnergy < 0) fuelEnergy = 0;
    }
}

public struct PowerNodeComponent
{
    public int id;
    public int entityId;
    public int networkId;
    public float connectDistance;
    public float coverRadius;
}

public struct PowerConsumerComponent
{
    public int id;
    public int entityId;
    public int networkId;
    public long workEnergyPerTick;
    public long idleEnergyPerTick;
    public long requiredEnergy;
    public long servedEnergy;
}

public class PowerSystem
{
    public PlanetData planet;
    public PlanetFactory factory;
    public PowerGeneratorComponent[] genPool = new PowerGeneratorComponent[8];
    public int genCursor = 1;
    public PowerNodeComponent[] nodePool = new PowerNodeComponent[8];
    public int nodeCursor = 1;
    public PowerConsumerComponent[] consumerPool = new PowerConsumerComponent[8];
    public int consumerCursor = 1;
    public float windStrength = 1f;
    public float luminosity = 1f;
    public float gammaEff = 1f;
    public long generateCurrentTick;
    public long consumeCurrentTick;
    public float consumerRatio = 1f;  // share of the demand served this tick

    public PowerSystem(PlanetFactory factory)
    {
        this.factory = factory;
        planet = factory.planet;
    }

    public int NewGeneratorComponent(int entityId, long genEnergyPerTick, bool wind, bool photovoltaic, bool gamma, bool geothermal)
    {
        FactorySystem.Grow(ref genPool, genCursor);
        int id = genCursor++;
        // Fuel heat is fixed here at 600 ticks of rated output per item, whatever the fuel. In the
        // game, each fuel item's heat value comes from that item's definition.
        genPool[id] = new PowerGeneratorComponent
        {
            id = id, entityId = entityId, genEnergyPerTick = genEnergyPerTick, wind = wind, photovoltaic = photovoltaic,
            gamma = gamma, geothermal = geothermal, fuelHeat = genEnergyPerTick * 600,
        };
        return id;
    }

    public int NewNodeComponent(int entityId, float connectDistance, float coverRadius)
    {
        FactorySystem.Grow(ref nodePool, nodeCursor);
        int id = nodeCursor++;
        nodePool[id] = new PowerNodeComponent { id = id, entityId = entityId, networkId = 1, connectDistance = connectDistance, coverRadius = coverRadius };
        return id;
    }

    public int NewConsumerComponent(int entityId, long workEnergyPerTick, long idleEnergyPerTick)
    {
        FactorySystem.Grow(ref consumerPool, consumerCursor);
        int id = consumerCursor++;
        consumerPool[id] = new PowerConsumerComponent
        {
            id = id, entityId = entityId, networkId = 1, workEnergyPerTick = workEnergyPerTick, idleEnergyPerTick = idleEnergyPerTick,
        };
        return id;
    }

    // Power share of a consumer this tick; a building without a consumer (pcId 0) needs no power.
    public float ConsumerRatio(int pcId)
    {
        if (pcId <= 0 || pcId >= consumerCursor) return 1f;
        return consumerPool[pcId].networkId > 0 ? consumerRatio : 0f;
    }

    long Capacity(ref PowerGeneratorComponent g)
    {
        if (g.wind) return g.EnergyCap_Wind(windStrength);
        if (g.photovoltaic) return g.EnergyCap_PV(0f, 1f, 0f, luminosity);
        if (g.gamma) return g.EnergyCap_Gamma(gammaEff);
        if (g.geothermal) return g.EnergyCap_GTH();
        return g.EnergyCap_Fuel();
    }

    // Demand: each consumer's work energy, stations through SetPCState; supply: each generator's
    // EnergyCap_* of its kind. Consumers get supply/demand (at most 1) of their demand, stations charge
    // by what they are granted, and generators deliver their share of the load.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameTick(long time, bool isActive, bool isMultithreadMode, int threadOrdinal)
    {
        long demand = 0;
        for (int i = 1; i < consumerCursor; i++)
            if (consumerPool[i].id == i) consumerPool[i].requiredEnergy = consumerPool[i].workEnergyPerTick;
        PlanetTransport transport = factory.transport;
        if (transport != null)
            for (int i = 1; i < transport.stationCursor; i++)
            {
                StationComponent s = transport.stationPool[i];
                if (s != null && s.id == i && s.pcId > 0) s.SetPCState(consumerPool);
            }
        for (int i = 1; i < consumerCursor; i++)
            if (consumerPool[i].id == i && consumerPool[i].networkId > 0) demand += consumerPool[i].requiredEnergy;

        long supply = 0;
        for (int i = 1; i < genCursor; i++)
            if (genPool[i].id == i) supply += Capacity(ref genPool[i]);

        consumerRatio = demand <= 0 ? 1f : (supply >= demand ? 1f : (float)((double)supply / demand));
        long served = 0;
        for (int i = 1; i < consumerCursor; i++)
        {
            if (consumerPool[i].id != i) continue;
            consumerPool[i].servedEnergy = consumerPool[i].networkId > 0 ? (long)(consumerPool[i].requiredEnergy * (double)consumerRatio) : 0;
            served += consumerPool[i].servedEnergy;
        }
        if (transport != null)
            for (int i = 1; i < transport.stationCursor; i++)
            {
                StationComponent s = transport.stationPool[i];
                if (s == null || s.id != i || s.pcId <= 0) continue;
                s.energy += consumerPool[s.pcId].servedEnergy;
                if (s.energy > s.energyMax) s.energy = s.energyMax;
            }
        double load = supply <= 0 ? 0 : (double)served / supply;
        for (int i = 1; i < genCursor; i++)
            if (genPool[i].id == i) genPool[i].Generate((long)(genPool[i].capacityCurrentTick * load));
        generateCurrentTick = served;
        consumeCurrentTick = served;
    }
}
