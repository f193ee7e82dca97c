using System;
using Xunit;

namespace DSPQualitySystem.Tests
{
    /// <summary>
    /// Production jobs through the host: a new game, buildings placed with the stand-in's own factory
    /// calls (AddEntityDataWithComponents, then the New*Component wiring the placer does) and their
    /// quality set with QualityData.SetBuildingInc as the save loader does, frames ticked, results
    /// read from storages, belts, stations and the Cargo tables.
    /// </summary>
    [Collection("host")]
    public class ProductionTests
    {
        private const int IronOre = 1001, Hydrogen = 1009, Deuterium = 1010, IronIngot = 1101, Gear = 1102;
        private const int Magnet = 1104, CopperIngot = 1103, Coil = 1110;
        private readonly HostFixture host;
        public ProductionTests(HostFixture host) { this.host = host; }

        private PlanetFactory NewGame(int planetIndex = 0)
        {
            host.NewGame();
            PlanetFactory f = GameMain.data.factories[planetIndex];
            Place(f, 2208); // geothermal stations: enough power for every test layout
            Place(f, 2208);
            Place(f, 2208);
            return f;
        }

        private static int Place(PlanetFactory f, int protoId, int level = 0)
        {
            int eid = f.AddEntityDataWithComponents(new EntityData { protoId = protoId }, 0);
            if (level > 0) QualityData.SetBuildingInc(f.planetId, eid, (byte)level);
            return eid;
        }

        private static StorageComponent Storage(PlanetFactory f, int eid)
        {
            return f.factoryStorage.storagePool[f.entityPool[eid].storageId];
        }

        private static int Box(PlanetFactory f, int item = 0, int count = 0, int inc = 0)
        {
            int eid = Place(f, 2101);
            int remain;
            if (count > 0) Storage(f, eid).AddItemStacked(item, count, inc, out remain);
            return eid;
        }

        private static int[] Held(PlanetFactory f, int boxEid, int item)
        {
            int[] r = new int[2];
            foreach (StorageComponent.GRID g in Storage(f, boxEid).grids)
                if (g.itemId == item) { r[0] += g.count; r[1] += g.inc; }
            return r;
        }

        private static uint StorageId(int eid) { return (uint)EFactoryIOTargetType.Storage | (uint)eid; }

        private static void Sorter(PlanetFactory f, uint pick, uint insert)
        {
            int eid = Place(f, 2013);
            f.entityPool[eid].inserterId = f.factorySystem.NewInserterComponent(eid, pick, insert, 0, 20);
        }

        private static int Assembler(PlanetFactory f, int protoId, int level, int recipeId, out uint typedId)
        {
            int eid = Place(f, protoId, level);
            int aid = f.entityPool[eid].assemblerId;
            RecipeProto r = LDB.recipes.Select(recipeId);
            f.factorySystem.assemblerPool[aid].SetRecipe(r.ID, r.Type,
                new RecipeExecuteData(r.Items, r.ItemCounts, r.Results, r.ResultCounts, r.TimeSpend));
            typedId = (uint)EFactoryIOTargetType.Assembler | (uint)aid;
            return aid;
        }

        private static int Miner(PlanetFactory f, int eid, int target)
        {
            int vein = f.AddVeinData(IronOre, 100000);
            return f.factorySystem.NewMinerComponent(eid, EMinerType.Vein, new[] { vein }, 20000, target);
        }

        // Takes every cargo off a belt; returns {items, inc}.
        private static int[] TakeBelt(PlanetFactory f, int beltId, int item)
        {
            CargoPath path = f.cargoTraffic.PathOfBelt(beltId);
            int[] r = new int[2];
            for (int i = 0; i < path.pathLength; i++)
            {
                if (path.buffer[i] != 250) continue;
                Cargo c = path.cargoContainer.cargoPool[CargoPath.DecodeCargoId(path.buffer, i)];
                Assert.Equal(item, c.item);
                r[0] += c.stack;
                r[1] += c.inc;
                path.RemoveCargoAtIndexDirect(i);
            }
            return r;
        }

        // Job 1. Iron ingots carrying `input` points each go by sorter from a box into a gear assembler
        // of quality `building`; a second sorter picks the gears into another box.
        [Theory]
        [InlineData(0, 0, 3, 3)]   // building 0 keeps the input level
        [InlineData(0, 10, 3, 5)]  // building 10: guaranteed +2
        [InlineData(1, 10, 9, 10)] // capped at 10 (second planet: pool keyed by its own planet id)
        public void Assembler_products_carry_the_rolled_level_to_the_sorter(int planet, int building, int input, int expected)
        {
            PlanetFactory f = NewGame(planet);
            int src = Box(f, IronIngot, 30, 30 * input), dst = Box(f);
            uint asm;
            Assembler(f, 2303, building, 4, out asm);
            Sorter(f, StorageId(src), asm);
            Sorter(f, asm, StorageId(dst));
            host.Frames(600);
            int[] gears = Held(f, dst, Gear);
            Assert.True(gears[0] >= 3, "gears delivered: " + gears[0]);
            Assert.Equal(expected * gears[0], gears[1]);
        }

        // The batch input level is the lowest of the ingredients' levels (magnets 6, copper 2 -> 2).
        [Fact]
        public void Assembler_input_level_is_the_lowest_ingredient_level()
        {
            PlanetFactory f = NewGame();
            int magnets = Box(f, Magnet, 40, 40 * 6), copper = Box(f, CopperIngot, 20, 20 * 2), dst = Box(f);
            uint asm;
            Assembler(f, 2303, 0, 5, out asm);
            Sorter(f, StorageId(magnets), asm);
            Sorter(f, StorageId(magnets), asm);
            Sorter(f, StorageId(copper), asm);
            Sorter(f, asm, StorageId(dst));
            host.Frames(900);
            int[] coils = Held(f, dst, Coil);
            Assert.True(coils[0] >= 2, "coils delivered: " + coils[0]);
            Assert.Equal(2 * coils[0], coils[1]);
        }

        // Job 2. A miner of quality N puts ore into a box with N/2 points per item.
        [Theory]
        [InlineData(0, 0)]
        [InlineData(10, 5)]
        public void Miner_ore_carries_half_the_building_points(int building, int perItem)
        {
            PlanetFactory f = NewGame();
            int box = Box(f);
            Miner(f, Place(f, 2301, building), box);
            host.Frames(60);
            int[] ore = Held(f, box, IronOre);
            Assert.True(ore[0] >= 20, "ore mined: " + ore[0]);
            Assert.Equal(perItem * ore[0], ore[1]);
        }

        // Job 3. A vein-collecting station (station entity with its own miner) of quality 10 gets ore
        // into storage slot 0 at 5 points per item; quality 0 leaves the inc at 0.
        [Theory]
        [InlineData(0, 0)]
        [InlineData(10, 5)]
        public void Vein_collector_station_ore_gets_the_station_roll(int building, int perItem)
        {
            PlanetFactory f = NewGame();
            int eid = Place(f, 2103, building);
            StationComponent s = f.transport.stationPool[f.entityPool[eid].stationId];
            s.minerId = Miner(f, eid, 0);
            host.Frames(300);
            Assert.Equal(IronOre, s.storage[0].itemId);
            Assert.True(s.storage[0].count >= 20, "ore collected: " + s.storage[0].count);
            Assert.Equal(perItem * s.storage[0].count, s.storage[0].inc);
        }

        private int Fractionator(PlanetFactory f, int building, out int belt0, out int belt1)
        {
            int eid = Place(f, 2315, building);
            belt0 = f.entityPool[Place(f, 2003)].beltId;
            belt1 = f.entityPool[Place(f, 2003)].beltId;
            // produceProb 1 (the factory call's argument) so every processed unit makes a product.
            int id = f.factorySystem.NewFractionatorComponent(eid, belt0, belt1, 0, 1f);
            f.factorySystem.fractionatorPool[id].SetRecipe(Hydrogen, null);
            return id;
        }

        // Feeds one hydrogen unit of `level` points per frame onto the input belt at the fractionator.
        private void Feed(PlanetFactory f, int belt1, int level, int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                f.cargoTraffic.TryInsertItem(belt1, 0, Hydrogen, 1, (byte)level);
                host.Frames(1);
            }
        }

        // Job 4a. Fractionator products go out on the output belt at the fluid's level (+1 at quality 10,
        // no extra upgrade for fractionators), capped at 10. While the belt is jammed the pool keeps one
        // product per product the fractionator holds, level 0 ones too.
        [Theory]
        [InlineData(0, 0, 0)]
        [InlineData(0, 4, 4)]
        [InlineData(10, 4, 5)]
        [InlineData(10, 10, 10)]
        public void Fractionator_products_carry_the_rolled_level_on_the_belt(int building, int fluid, int expected)
        {
            PlanetFactory f = NewGame();
            int belt0, belt1;
            int id = Fractionator(f, building, out belt0, out belt1);
            Feed(f, belt1, fluid, 30);
            FractionatorComponent frac = f.factorySystem.fractionatorPool[id];
            Assert.Equal(frac.productOutputCount, QualityData.GetPoolCount(f.planetId, frac.entityId));
            int[] first = TakeBelt(f, belt0, Deuterium);
            // The belt jammed for most of those frames: the failed inserts gave their level back to
            // the pool, so the buffered products still go out at the rolled level.
            Feed(f, belt1, fluid, 30);
            int[] second = TakeBelt(f, belt0, Deuterium);
            Assert.True(first[0] >= 3 && second[0] >= 3, "products on the belt: " + first[0] + ", " + second[0]);
            Assert.Equal(expected * (first[0] + second[0]), first[1] + second[1]);
        }

        // Job 4b. The player changes the recipe of a fractionator on the local planet between ticks
        // (the other planet's factory ticked last): the pooled level-6 products are dropped, so the
        // next products carry the new fluid's level 1 only.
        [Fact]
        public void Fractionator_SetRecipe_drops_the_pool_of_that_fractionator()
        {
            PlanetFactory f = NewGame();
            int belt0, belt1;
            int id = Fractionator(f, 0, out belt0, out belt1);
            Feed(f, belt1, 6, 40);
            Assert.True(f.factorySystem.fractionatorPool[id].productOutputCount > 5);
            f.factorySystem.fractionatorPool[id].SetRecipe(Hydrogen, null);
            TakeBelt(f, belt0, Deuterium);
            Feed(f, belt1, 1, 12);
            int[] products = TakeBelt(f, belt0, Deuterium);
            Assert.True(products[0] >= 3, "products on the belt: " + products[0]);
            Assert.Equal(products[0], products[1]);
        }

        // Job 5. Quality 10 (curve: 2.00x) against a quality-0 twin: assembler cycles and miner ore in
        // the same ticks. The test keeps the assemblers' input topped up through InsertInto.
        [Fact]
        public void Quality_ten_assembler_and_miner_work_twice_as_fast_as_their_twins()
        {
            PlanetFactory f = NewGame();
            uint fast, slow;
            int a10 = Assembler(f, 2303, 10, 4, out fast), a0 = Assembler(f, 2303, 0, 4, out slow);
            int box10 = Box(f), box0 = Box(f);
            Miner(f, Place(f, 2301, 10), box10);
            Miner(f, Place(f, 2301, 0), box0);
            byte remain;
            for (int i = 0; i < 320; i++)
            {
                f.InsertInto(fast, 0, IronIngot, 1, 0, out remain);
                f.InsertInto(slow, 0, IronIngot, 1, 0, out remain);
                host.Frames(1);
            }
            AssemblerComponent[] pool = f.factorySystem.assemblerPool;
            Assert.Equal(4, pool[a0].produced[0]);
            Assert.Equal(8, pool[a10].produced[0]);
            Assert.Equal(160, Held(f, box0, IronOre)[0]);
            Assert.Equal(320, Held(f, box10, IronOre)[0]);
        }

        private static void AssertTables()
        {
            for (int i = 0; i <= 10; i++)
            {
                Assert.Equal(100 * i, Cargo.incTable[i]);
                Assert.Equal(0.1 * i, Cargo.incTableMilli[i], 9);
                Assert.Equal(250 * i, Cargo.powerTable[i]);
                Assert.Equal(1 + 0.25 * i, Cargo.powerTableRatio[i], 9);
            }
        }

        // Job 6. The tables were rewritten at Awake and at the LDB-ready poll (boot), and are again when
        // the game UI is created after something overwrote them.
        [Fact]
        public void Cargo_tables_are_rewritten_at_awake_ldb_ready_and_ui_creation()
        {
            Assert.Contains("[QSystem][tables] applied (Awake): perPoint=100 powerPerPoint=250 levels=0..10", host.Log);
            Assert.Contains("[QSystem][tables] applied (LDB ready)", host.Log);
            AssertTables();
            for (int i = 0; i <= 10; i++)
            {
                Cargo.incTable[i] = Cargo.powerTable[i] = 7;
                Cargo.incTableMilli[i] = Cargo.powerTableRatio[i] = 7;
            }
            UIRoot old = UIRoot.instance;
            int mark = host.LogMark;
            UIRoot.Create();
            UnityEngine.Object.Destroy(UIRoot.instance.gameObject);
            UIRoot.instance = old;
            Assert.Contains("[QSystem][tables] applied (UIGame._OnCreate)", host.LogSince(mark));
            AssertTables();
        }
    }
}
