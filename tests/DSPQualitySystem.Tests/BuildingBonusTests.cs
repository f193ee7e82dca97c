using System;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace DSPQualitySystem.Tests
{
    /// <summary>
    /// Building bonus jobs run through the host. Buildings on the player's planet are placed by hand:
    /// one item of the given quality in the package and the hand, the click tool's CreatePrebuilds, the
    /// drones' BuildFinally on the next frame. A quality-10 building is read against its quality-0 twin
    /// built the same way (curve defaults: 10 points = 2.00x).
    /// </summary>
    [Collection("host")]
    public class BuildingBonusTests
    {
        private const int Ejector = 2312, Silo = 2313, Station = 2103, Lab = 2901, PowerNode = 2201;
        private const int WindTurbine = 2204, Geothermal = 2208, RayReceiver = 2207, GaussTurret = 3001;
        private readonly HostFixture host;
        private float x;

        public BuildingBonusTests(HostFixture host) { this.host = host; }

        private static PlanetFactory Home { get { return GameMain.mainPlayer.factory; } }
        private static FactorySystem Fs { get { return Home.factorySystem; } }

        private int Build(int itemId, int level)
        {
            Player p = GameMain.mainPlayer;
            int remainInc;
            p.package.AddItemStacked(itemId, 1, level, out remainInc);
            int grid = -1;
            for (int g = p.package.size - 1; g >= 0; g--)
                if (p.package.grids[g].itemId == itemId && p.package.grids[g].inc == level) grid = g;
            p.SetHandItems(itemId, 1, grid);
            BuildTool_Click tool = p.controller.actionBuild.clickTool;
            BuildPreview bp = new BuildPreview { item = LDB.items.Select(itemId), lpos = new Vector3(x += 10f, 0f, 0f) };
            tool.buildPreviews.Clear();
            tool.buildPreviews.Add(bp);
            tool.CreatePrebuilds();
            Assert.True(bp.objId < 0, "no prebuild for " + itemId);
            int from = Home.entityCursor;
            host.Frames(1);
            for (int i = from; i < Home.entityCursor; i++)
                if (Home.entityPool[i].id == i && Home.entityPool[i].protoId == itemId) return i;
            throw new InvalidOperationException("prebuild of " + itemId + " was not built");
        }

        // [0] quality 10, [1] its quality-0 twin.
        private EntityData[] Twins(int itemId)
        {
            int hi = Build(itemId, 10), lo = Build(itemId, 0);
            Assert.Equal(10, QualityData.GetBuildingInc(Home.planetId, hi));
            Assert.Equal(0, QualityData.GetBuildingInc(Home.planetId, lo));
            return new[] { Home.entityPool[hi], Home.entityPool[lo] };
        }

        // A new game whose home grid has a quality-0 ray receiver (250 000 per tick: full power).
        private void Start(int generator = RayReceiver) { host.NewGame(); x = 0f; if (generator > 0) Build(generator, 0); }

        private static void Fuel(EntityData[] gens)
        {
            byte remainInc;
            foreach (EntityData e in gens) Home.InsertInto((uint)EFactoryIOTargetType.PowerGen | (uint)e.powerGenId, 0, 1006, 10, 0, out remainInc);
        }

        private static void Load(EntityData[] launchers)
        {
            byte remainInc;
            foreach (EntityData e in launchers)
            {
                if (e.ejectorId > 0) Home.InsertInto((uint)EFactoryIOTargetType.Ejector | (uint)e.ejectorId, 0, 1137, 20, 0, out remainInc);
                if (e.siloId > 0) Home.InsertInto((uint)EFactoryIOTargetType.Silo | (uint)e.siloId, 0, 1139, 20, 0, out remainInc);
            }
        }

        // Progress counters of the twins' component, read from game state: lab hashes, shots, launches,
        // station energy, generator capacity this tick.
        private static long Progress(EntityData e)
        {
            if (e.labId > 0) return Fs.labPool[e.labId].hashTotal;
            if (e.turretId > 0) return Home.defenseSystem.turretPool[e.turretId].shotCount;
            if (e.ejectorId > 0) return Fs.ejectorPool[e.ejectorId].launchCount;
            if (e.siloId > 0) return Fs.siloPool[e.siloId].launchCount;
            if (e.stationId > 0) return Home.transport.stationPool[e.stationId].energy;
            return Home.powerSystem.genPool[e.powerGenId].capacityCurrentTick;
        }

        // Progress of both twins over n frames.
        private long[] Run(EntityData[] t, int n)
        {
            long hi = Progress(t[0]), lo = Progress(t[1]);
            host.Frames(n);
            return new[] { Progress(t[0]) - hi, Progress(t[1]) - lo };
        }

        [Fact]
        public void Station_of_quality_10_charges_twice_as_fast_and_its_set_rate_does_not_compound()
        {
            Start();
            EntityData[] t = Twins(Station);
            long[] d = Run(t, 20);
            Assert.Equal(20 * 20000L, d[1]);
            Assert.Equal(2 * d[1], d[0]);
            Assert.Equal(20000L, Home.transport.stationPool[t[0].stationId].energyPerTick);
        }

        // A level-4 station with 10,000 of room left asks the grid for that room, as the game does.
        [Fact]
        public void Station_charge_request_never_passes_the_room_left()
        {
            Start();
            StationComponent s = Home.transport.stationPool[Home.entityPool[Build(Station, 4)].stationId];
            s.energy = s.energyMax - 10000;
            host.Frames(1);
            Assert.Equal(10000L, Home.powerSystem.consumerPool[s.pcId].requiredEnergy);
            Assert.Equal(s.energyMax, s.energy);
        }

        [Fact]
        public void Lab_of_quality_10_researches_twice_as_fast()
        {
            Start();
            Fs.researchTech = new TechState { hashNeeded = 1000000 };
            long[] d = Run(Twins(Lab), 50);
            Assert.Equal(50L, d[1]);
            Assert.Equal(100L, d[0]);
        }

        [Fact]
        public void Turrets_of_quality_10_fire_twice_as_often_through_all_six_shoot_methods()
        {
            Start();
            for (int proto = GaussTurret; proto <= GaussTurret + 5; proto++)
            {
                EntityData[] t = Twins(proto);
                float interval = Home.defenseSystem.turretPool[t[1].turretId].roundInterval;
                long[] d = Run(t, (int)(interval * 4));
                Assert.Equal(4L, d[1]);
                Assert.Equal(8L, d[0]);
            }
        }

        [Fact]
        public void Generators_of_quality_10_offer_twice_the_capacity_for_all_five_kinds()
        {
            Start();
            for (int proto = WindTurbine; proto <= Geothermal; proto++)
            {
                EntityData[] t = Twins(proto);
                Fuel(t);
                host.Frames(1);
                long lo = Progress(t[1]);
                Assert.Equal(LDB.items.Select(proto).prefabDesc.genEnergyPerTick, lo);
                Assert.Equal(2 * lo, Progress(t[0]));
            }
        }

        [Fact]
        public void Power_node_range_is_scaled_at_build_and_again_by_the_first_power_tick_after_a_load()
        {
            Start();
            EntityData[] t = Twins(PowerNode);
            Func<int, float> conn = i => Home.powerSystem.nodePool[t[i].powerNodeId].connectDistance;
            Func<int, float> cover = i => Home.powerSystem.nodePool[t[i].powerNodeId].coverRadius;
            Assert.Equal(new[] { 24f, 12f, 12f, 6f }, new[] { conn(0), cover(0), conn(1), cover(1) });
            host.Frames(5);
            Assert.True(GameSave.SaveCurrentGame("bonus-range"));
            Assert.True(GameSave.LoadCurrentGame("bonus-range"));
            Assert.Equal(new[] { 12f, 6f, 12f, 6f }, new[] { conn(0), cover(0), conn(1), cover(1) });
            host.Frames(1);
            Assert.Equal(new[] { 24f, 12f, 12f, 6f }, new[] { conn(0), cover(0), conn(1), cover(1) });
            Assert.Equal(1, Home.planet.factoryModel.powerNodeRefreshes);
        }

        [Fact]
        public void Launchers_of_quality_10_launch_twice_as_fast()
        {
            Start();
            EntityData[] ej = Twins(Ejector), si = Twins(Silo);
            Load(ej);
            Load(si);
            host.Frames(180);
            Assert.Equal(new[] { 18L, 9L }, new[] { Progress(ej[0]), Progress(ej[1]) });
            Assert.Equal(new[] { 6L, 3L }, new[] { Progress(si[0]), Progress(si[1]) });
        }

        // The sweep is once per planet: it ran in the first tick of the new game on both planets (the
        // new-game reset cleared the previous game's planets) and not again after that.
        [Fact]
        public void Power_node_sweep_runs_once_per_planet_and_again_after_a_new_game()
        {
            Start(0);
            host.Frames(3);
            foreach (PlanetData p in GameMain.data.galaxy.planets) Assert.Equal(1, p.factoryModel.powerNodeRefreshes);
        }

        // Below 10 points the factor is read from the curve table (5 points = 1.15x).
        [Fact]
        public void Power_node_range_follows_the_quality_curve()
        {
            Start(0);
            int id = Build(PowerNode, 5);
            PowerNodeComponent n = Home.powerSystem.nodePool[Home.entityPool[id].powerNodeId];
            Assert.Equal(12f * 1.15f, n.connectDistance, 3);
            Assert.Equal(6f * 1.15f, n.coverRadius, 3);
        }

        // Generators are asked for their capacity in the power tick, outside the factory tick: each
        // must read the quality of its own planet. Entity 1 on planet 102 is a quality-10 ray receiver
        // placed as the save loader does; entity 1 on the home planet is the quality-0 one of Start.
        [Fact]
        public void Generators_read_the_quality_of_their_own_planet()
        {
            Start();
            PlanetFactory other = GameMain.data.factories[1];
            int eid = other.AddEntityDataWithComponents(new EntityData { protoId = RayReceiver }, 0);
            Assert.Equal(1, eid);
            QualityData.SetBuildingInc(other.planetId, eid, 10);
            host.Frames(2);
            Assert.Equal(250000L, Home.powerSystem.genPool[Home.entityPool[1].powerGenId].capacityCurrentTick);
            Assert.Equal(500000L, other.powerSystem.genPool[other.entityPool[1].powerGenId].capacityCurrentTick);
        }

        // Below 0.1 power a building does nothing; the bonus must not lift it over that line (0.08 x 2).
        [Fact]
        public void Quality_does_not_wake_buildings_on_a_grid_below_a_tenth_of_its_demand()
        {
            Start(0);
            Fs.researchTech = new TechState { hashNeeded = 1000000 };
            EntityData[] lab = Twins(Lab), ej = Twins(Ejector), gun = Twins(GaussTurret);
            Load(ej);
            Build(WindTurbine, 0); // 5 000 for 62 000 of demand
            host.Frames(1);
            Assert.InRange(Home.powerSystem.consumerRatio, 0.05f, 0.0999f);
            foreach (EntityData[] t in new[] { lab, ej, gun }) Assert.Equal(new[] { 0L, 0L }, Run(t, 30));
        }

        // Each bonus re-reads its config switch on every call: turned off at runtime, the quality-10
        // building works like its twin.
        [Fact]
        public void Bonuses_turned_off_at_runtime_leave_quality_buildings_at_vanilla()
        {
            ConfigEntry<bool>[] gates =
            {
                QualityConfig.ChargeBonus, QualityConfig.LabSpeedBonus, QualityConfig.TurretFireRateBonus,
                QualityConfig.PowerGenBonus, QualityConfig.LauncherSpeedBonus,
            };
            Start();
            Fs.researchTech = new TechState { hashNeeded = 1000000 };
            EntityData[][] all = { Twins(Station), Twins(Lab), Twins(GaussTurret), Twins(Geothermal), Twins(Ejector) };
            Load(all[4]);
            try
            {
                foreach (ConfigEntry<bool> g in gates) g.Value = false;
                foreach (EntityData[] t in all)
                {
                    long[] d = Run(t, 40);
                    if (t[0].powerGenId > 0) d = new[] { Progress(t[0]), Progress(t[1]) };
                    Assert.True(d[1] > 0, "twin of " + t[1].protoId + " idle");
                    Assert.Equal(d[1], d[0]);
                }
            }
            finally
            {
                foreach (ConfigEntry<bool> g in gates) g.Value = true;
            }
        }
    }
}
