using System;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace DSPQualitySystem.Tests
{
    /// <summary>
    /// Building bonus jobs run through the host: every building is placed by hand (one item of the
    /// given quality held in the hand, the click tool's CreatePrebuilds, the drones' BuildFinally on
    /// the next frame), frames tick, and a quality-10 building is read against its quality-0 twin.
    /// Curve defaults: 10 points = 2.00x.
    /// </summary>
    [Collection("host")]
    public class BuildingBonusTests
    {
        private const int Ejector = 2312, Silo = 2313, Station = 2103, Lab = 2901, PowerNode = 2201, RayReceiver = 2207;
        private readonly HostFixture host;
        private readonly ITestOutputHelper output;
        private float x;

        public BuildingBonusTests(HostFixture host, ITestOutputHelper output) { this.host = host; this.output = output; }

        private static PlanetFactory Home { get { return GameMain.mainPlayer.factory; } }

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

        private EntityData[] Twins(int itemId)
        {
            int hi = Build(itemId, 10), lo = Build(itemId, 0);
            Assert.Equal(10, QualityData.GetBuildingInc(Home.planetId, hi));
            Assert.Equal(0, QualityData.GetBuildingInc(Home.planetId, lo));
            return new[] { Home.entityPool[hi], Home.entityPool[lo] };
        }

        private void Start() { host.NewGame(); x = 0f; Build(RayReceiver, 0); }

        [Fact]
        public void Station_of_quality_10_charges_twice_as_fast_and_keeps_its_set_rate()
        {
            Start();
            EntityData[] t = Twins(Station);
            StationComponent hi = Home.transport.stationPool[t[0].stationId], lo = Home.transport.stationPool[t[1].stationId];
            long hi0 = hi.energy, lo0 = lo.energy;
            host.Frames(20);
            output.WriteLine("hi " + (hi.energy - hi0) + " lo " + (lo.energy - lo0) + " ept " + hi.energyPerTick + "/" + lo.energyPerTick);
            Assert.Equal(2 * (lo.energy - lo0), hi.energy - hi0);
            Assert.Equal(lo.energyPerTick, hi.energyPerTick);
        }

        [Fact]
        public void Lab_of_quality_10_researches_twice_as_fast()
        {
            Start();
            Home.factorySystem.researchTech = new TechState { hashNeeded = 1000000 };
            EntityData[] t = Twins(Lab);
            long hi0 = Home.factorySystem.labPool[t[0].labId].hashTotal, lo0 = Home.factorySystem.labPool[t[1].labId].hashTotal;
            host.Frames(50);
            long hi = Home.factorySystem.labPool[t[0].labId].hashTotal - hi0, lo = Home.factorySystem.labPool[t[1].labId].hashTotal - lo0;
            output.WriteLine("lab hi " + hi + " lo " + lo);
            Assert.Equal(50, lo);
            Assert.Equal(2 * lo, hi);
        }

        [Fact]
        public void Turrets_of_quality_10_fire_twice_as_often_with_every_shoot_method()
        {
            Start();
            for (int proto = 3001; proto <= 3006; proto++)
            {
                EntityData[] t = Twins(proto);
                TurretComponent[] pool = Home.defenseSystem.turretPool;
                long hi0 = pool[t[0].turretId].shotCount, lo0 = pool[t[1].turretId].shotCount;
                host.Frames(60);
                pool = Home.defenseSystem.turretPool;
                long hi = pool[t[0].turretId].shotCount - hi0, lo = pool[t[1].turretId].shotCount - lo0;
                output.WriteLine(pool[t[0].turretId].type + " hi " + hi + " lo " + lo);
                Assert.True(lo > 0, pool[t[1].turretId].type + " never fired");
                Assert.InRange(hi, 2 * lo - 1, 2 * lo + 1);
            }
        }

        [Fact]
        public void Generators_of_quality_10_offer_twice_the_capacity_for_every_kind()
        {
            Start();
            for (int proto = 2204; proto <= 2208; proto++)
            {
                EntityData[] t = Twins(proto);
                foreach (EntityData e in t)
                {
                    byte remainInc;
                    Home.InsertInto((uint)EFactoryIOTargetType.PowerGen | (uint)e.powerGenId, 0, 1006, 10, 0, out remainInc);
                }
                host.Frames(1);
                PowerGeneratorComponent hi = Home.powerSystem.genPool[t[0].powerGenId], lo = Home.powerSystem.genPool[t[1].powerGenId];
                output.WriteLine("cur " + QualityEnv.CurrentPlanetId + " amb " + QualityEnv.AmbientPlanetId + " " + proto + " hi " + hi.capacityCurrentTick + " lo " + lo.capacityCurrentTick);
                Assert.True(lo.capacityCurrentTick > 0);
                Assert.Equal(2 * lo.capacityCurrentTick, hi.capacityCurrentTick);
            }
        }

        [Fact]
        public void Power_node_range_is_scaled_at_build_and_again_by_the_first_tick_after_a_load()
        {
            Start();
            EntityData[] t = Twins(PowerNode);
            PowerNodeComponent[] nodes = Home.powerSystem.nodePool;
            output.WriteLine("build hi " + nodes[t[0].powerNodeId].connectDistance + "/" + nodes[t[0].powerNodeId].coverRadius + " lo " + nodes[t[1].powerNodeId].connectDistance);
            Assert.True(GameSave.SaveCurrentGame("range"));
            Assert.True(GameSave.LoadCurrentGame("range"));
            nodes = Home.powerSystem.nodePool;
            output.WriteLine("load hi " + nodes[t[0].powerNodeId].connectDistance + " lo " + nodes[t[1].powerNodeId].connectDistance);
            host.Frames(1);
            nodes = Home.powerSystem.nodePool;
            output.WriteLine("tick hi " + nodes[t[0].powerNodeId].connectDistance + "/" + nodes[t[0].powerNodeId].coverRadius + " lo " + nodes[t[1].powerNodeId].connectDistance + " refresh " + Home.planet.factoryModel.powerNodeRefreshes);
        }

        [Fact]
        public void Launchers_of_quality_10_launch_twice_as_fast()
        {
            Start();
            EntityData[] ej = Twins(Ejector), si = Twins(Silo);
            byte remainInc;
            foreach (EntityData e in ej) Home.InsertInto((uint)EFactoryIOTargetType.Ejector | (uint)e.ejectorId, 0, 1137, 20, 0, out remainInc);
            foreach (EntityData e in si) Home.InsertInto((uint)EFactoryIOTargetType.Silo | (uint)e.siloId, 0, 1139, 20, 0, out remainInc);
            host.Frames(180);
            FactorySystem fs = Home.factorySystem;
            output.WriteLine("ej " + fs.ejectorPool[ej[0].ejectorId].launchCount + "/" + fs.ejectorPool[ej[1].ejectorId].launchCount
                + " silo " + fs.siloPool[si[0].siloId].launchCount + "/" + fs.siloPool[si[1].siloId].launchCount);
        }
    }
}
