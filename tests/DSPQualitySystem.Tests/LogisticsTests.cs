using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace DSPQualitySystem.Tests
{
    /// <summary>
    /// Sorter quality threshold, splitter port rules, sprayer bonus and recycler, run through the host.
    /// Buildings are placed through the stand-in factory's own calls (AddEntityDataWithComponents, then
    /// the New*Component wiring the game does on placement); quality settings are written with the
    /// QualityData calls the windows and the save loader use.
    /// </summary>
    [Collection("host")]
    public class LogisticsTests
    {
        private readonly HostFixture host;
        public LogisticsTests(HostFixture host) { this.host = host; }

        private const int Iron = 1101, Gear = 1102, Sail = 1137, Rocket = 1139, ProlifI = 1141;

        private static PlanetFactory F { get { return GameMain.data.factories[0]; } }
        private static int P { get { return F.planetId; } }
        private static CargoTraffic Traffic { get { return F.cargoTraffic; } }

        private static int Build(int protoId)
        {
            return F.AddEntityDataWithComponents(new EntityData { protoId = protoId, rot = Quaternion.identity }, 0);
        }

        private static uint T(EFactoryIOTargetType type, int id) { return (uint)type | (uint)id; }

        private static int Belt() { return F.entityPool[Build(2003)].beltId; }

        // QualityData's filter setters are internal; the sorter window and the item picker call them.
        private static void SetFilter(string name, params object[] args)
        {
            typeof(QualityData).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);
        }

        // A sorter that holds what it picks for 600 ticks, so its hand shows the first pick.
        private static int Sorter(uint pick, int offset, int min, int[] needs = null)
        {
            int e = Build(2011);
            FactorySystem fs = F.factorySystem;
            int id = fs.NewInserterComponent(e, pick, 0, 0, 600);
            fs.inserterPool[id].pickOffset = offset;
            fs.inserterNeedsPool[id] = needs;
            F.entityPool[e].inserterId = id;
            if (min > 0) SetFilter("SetSorterMin", P, e, min);
            return id;
        }

        private static InserterComponent Hand(int sorter) { return F.factorySystem.inserterPool[sorter]; }

        // Per-item points of every cargo on a belt, from its head to its end.
        private static List<int> Points(int belt)
        {
            CargoPath path = Traffic.PathOfBelt(belt);
            List<int> points = new List<int>();
            for (int i = 4; i + 5 < path.pathLength; i++)
            {
                if (path.buffer[i] != 250) continue;
                Cargo c = path.cargoContainer.cargoPool[CargoPath.DecodeCargoId(path.buffer, i)];
                points.Add(c.item == Iron ? c.inc / c.stack : -c.item);
            }
            return points;
        }

        // Jammed at the belt's end: a 5-point iron ingot in front, a 1-point one behind it. The sorter's
        // five-byte window (pivot + 14 - 2 ..) holds the tail of the rear cargo and the head of the front one.
        [Theory]
        [InlineData(3, false, 5)]   // plain TryPickItem: the second cargo in the window meets 3
        [InlineData(3, true, 5)]    // TryPickItem with needs
        [InlineData(0, false, 1)]   // no minimum: vanilla takes the first cargo
        [InlineData(6, true, -1)]   // nothing meets 6: blocked, both stay
        public void Sorter_minimum_picks_from_a_belt_window(int min, bool withNeeds, int picked)
        {
            host.NewGame();
            int belt = Belt();
            Assert.True(Traffic.TryInsertItem(belt, 19, Iron, 1, 5));
            Assert.True(Traffic.TryInsertItem(belt, 9, Iron, 1, 1));
            int s = Sorter(T(EFactoryIOTargetType.CargoPath, belt), 14, min, withNeeds ? new[] { Gear, Iron, 0, 0, 0, 0 } : null);
            host.Frames(5);
            Assert.Equal(picked < 0 ? 0 : Iron, Hand(s).itemId);
            Assert.Equal(picked < 0 ? 0 : picked, Hand(s).itemInc);
            Assert.Equal(picked < 0 ? new List<int> { 1, 5 } : new List<int> { 6 - picked }, Points(belt));
        }

        // Box "low" with a box stacked on it: 4 irons at 1 point on top, 4 at 5 points below.
        [Theory]
        [InlineData(3, 5)]   // the top box has nothing at 3: the pick goes down the stack
        [InlineData(0, 1)]   // no minimum: vanilla takes from the top of the stack
        [InlineData(6, 0)]   // nothing reaches 6: blocked, both boxes keep their items
        public void Sorter_minimum_walks_a_storage_stack(int min, int picked)
        {
            host.NewGame();
            int lowE = Build(2101), topE = Build(2101);
            StorageComponent low = F.factoryStorage.storagePool[F.entityPool[lowE].storageId];
            StorageComponent top = F.factoryStorage.storagePool[F.entityPool[topE].storageId];
            F.factoryStorage.StackStorage(low.id, top.id);
            int rest;
            low.AddItem(Iron, 4, 20, out rest);
            top.AddItem(Iron, 4, 4, out rest);
            int s = Sorter(T(EFactoryIOTargetType.Storage, lowE), 0, min);
            host.Frames(3);
            Assert.Equal(picked == 0 ? 0 : Iron, Hand(s).itemId);
            Assert.Equal(picked, Hand(s).itemInc);
            Assert.Equal(picked == 5 ? 3 : 4, low.GetItemCount(Iron));
            Assert.Equal(picked == 1 ? 3 : 4, top.GetItemCount(Iron));
        }

        // A powered assembler makes one gear from a 2-point iron ingot; its pool holds one 2-point gear.
        [Theory]
        [InlineData(2, true)]
        [InlineData(3, false)]
        public void Sorter_minimum_gates_an_assembler_output(int min, bool picks)
        {
            host.NewGame();
            Build(2207);
            int a = F.entityPool[Build(2305)].assemblerId;
            RecipeProto r = LDB.recipes.Select(4);
            F.factorySystem.assemblerPool[a].SetRecipe(r.ID, r.Type, new RecipeExecuteData(r.Items, r.ItemCounts, r.Results, r.ResultCounts, r.TimeSpend));
            byte remain;
            Assert.Equal(1, F.InsertInto(T(EFactoryIOTargetType.Assembler, a), 0, Iron, 1, 2, out remain));
            host.Frames(60);
            Assert.Equal(1, F.factorySystem.assemblerPool[a].produced[0]);
            int s = Sorter(T(EFactoryIOTargetType.Assembler, a), 0, min);
            host.Frames(3);
            Assert.Equal(picks ? Gear : 0, Hand(s).itemId);
            Assert.Equal(picks ? 2 : 0, Hand(s).itemInc);
            Assert.Equal(picks ? 0 : 1, F.factorySystem.assemblerPool[a].produced[0]);
        }

        // Unpowered launchers keep their bullets; the sorter's hand shows whether it took one.
        [Theory]
        [InlineData(false, 10, 20, 3, false)]  // ejector: 2-point sails below 3 stay
        [InlineData(true, 10, 20, 2, true)]    // silo: 2-point rockets meet 2
        [InlineData(false, 5, 0, 3, true)]     // five or fewer bullets are left to the vanilla pick
        public void Sorter_minimum_gates_launcher_bullets(bool silo, int count, int inc, int min, bool picks)
        {
            host.NewGame();
            int e = Build(silo ? 2313 : 2312);
            int id = silo ? F.entityPool[e].siloId : F.entityPool[e].ejectorId;
            EFactoryIOTargetType type = silo ? EFactoryIOTargetType.Silo : EFactoryIOTargetType.Ejector;
            byte remain;
            Assert.Equal(count, F.InsertInto(T(type, id), 0, silo ? Rocket : Sail, (byte)count, (byte)inc, out remain));
            int s = Sorter(T(type, id), 0, min);
            host.Frames(3);
            Assert.Equal(picks ? (silo ? Rocket : Sail) : 0, Hand(s).itemId);
            Assert.Equal(picks ? count - 1 : count, silo ? F.factorySystem.siloPool[id].bulletCount : F.factorySystem.ejectorPool[id].bulletCount);
        }

        // Splitter: input on port A, outputs on B, C, D; three irons at 6, 3 and 0 points come in.
        private int Splitter(out int[] belts)
        {
            int e = Build(2020);
            int sp = F.entityPool[e].splitterId;
            belts = new[] { Belt(), Belt(), Belt(), Belt() };
            for (int port = 0; port < 4; port++) Traffic.ConnectToSplitter(sp, port, belts[port], port > 0);
            Assert.True(Traffic.TryInsertItem(belts[0], 16, Iron, 1, 6));
            Assert.True(Traffic.TryInsertItem(belts[0], 4, Iron, 1, 3));
            Assert.True(Traffic.TryInsertItem(belts[0], -8, Iron, 1, 0));
            return e;
        }

        private static void Rule(int e, int port, int item, int min)
        {
            SetFilter("SetSplitterRule", P, e, port, QualityMath.PackSplitterRule(item, min));
        }

        // B takes 2+, C takes 5+, D has no rule: the 6 meets both and goes to C, the higher minimum.
        [Fact]
        public void Splitter_rules_send_each_cargo_to_the_highest_minimum_it_meets()
        {
            host.NewGame();
            int[] b;
            int e = Splitter(out b);
            Rule(e, 1, 0, 2);
            Rule(e, 2, 0, 5);
            host.Frames(40);
            Assert.Equal(new List<int> { 3 }, Points(b[1]));
            Assert.Equal(new List<int> { 6 }, Points(b[2]));
            Assert.Equal(new List<int> { 0 }, Points(b[3]));
            Assert.Empty(Points(b[0]));
        }

        // B (min 5) is full; C takes 2+; D takes gears only. The 6-point iron goes on to C; the 0-point
        // iron meets no rule and no port is free of rules, so it stays at the end of the input belt.
        [Fact]
        public void Splitter_cargo_passes_a_full_port_and_waits_when_no_port_takes_it()
        {
            host.NewGame();
            int[] b;
            int e = Splitter(out b);
            for (int k = 0; k < 5; k++) Assert.True(Traffic.TryInsertItem(b[1], 19 - 10 * k, Gear, 1, 0));
            Rule(e, 1, 0, 5);
            Rule(e, 2, 0, 2);
            Rule(e, 3, Gear, 0);
            host.Frames(40);
            Assert.Equal(new List<int> { 3, 6 }, Points(b[2]));
            Assert.Empty(Points(b[3]));
            Assert.Equal(new List<int> { 0 }, Points(b[0]));
            Assert.Equal(5, Points(b[1]).Count);
        }

        // A splitter with a storage on top keeps the native update, whose top storage the rules would
        // skip, even with a rule set.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Splitter_without_rules_runs_vanilla_output_filter(bool topStorage)
        {
            host.NewGame();
            int[] b;
            int e = Splitter(out b);
            Traffic.SetSplitterFilter(F.entityPool[e].splitterId, 3, Iron);
            if (topStorage)
            {
                Traffic.splitterPool[F.entityPool[e].splitterId].topId = F.entityPool[Build(2101)].storageId;
                Rule(e, 1, 0, 2);
            }
            host.Frames(40);
            Assert.Equal(new List<int> { 0, 3, 6 }, Points(b[3]));
            Assert.Empty(Points(b[1]));
            Assert.Empty(Points(b[2]));
        }

        // A coater of the given quality between a cargo belt and a supply belt.
        private static int Coater(int quality, out int e, out int cargoBelt, out int supply)
        {
            e = Build(2314);
            cargoBelt = Belt();
            supply = Belt();
            int id = Traffic.NewSpraycoaterComponent(e, cargoBelt, supply);
            F.entityPool[e].spraycoaterId = id;
            if (quality > 0) QualityData.SetBuildingInc(P, e, (byte)quality);
            return id;
        }

        [Theory]
        [InlineData(10, ProlifI, 1, 2)]    // quality 10 = 100%: one extra point
        [InlineData(0, ProlifI, 1, 1)]     // quality 0: the vanilla spray
        public void Sprayer_quality_adds_a_point_to_the_spray(int quality, int prolif, int stack, int inc)
        {
            host.NewGame();
            int e, belt, supply;
            Coater(quality, out e, out belt, out supply);
            Assert.True(Traffic.TryInsertItem(supply, 19, prolif, 1, 0));
            Assert.True(Traffic.TryInsertItem(belt, -15, Iron, (byte)stack, 0));
            host.Frames(20);
            CargoPath path = Traffic.PathOfBelt(belt);
            Cargo c = path.cargoContainer.cargoPool[path.GetCargoIdAtRear()];
            Assert.Equal(inc, c.inc);
        }

        [Fact]
        public void Recycler_turns_supply_quality_into_sprays_and_keeps_the_rest_for_its_game()
        {
            host.NewGame();
            Assert.True(GameSave.SaveCurrentGame("logistics-empty"));
            int e, belt, supply;
            int id = Coater(0, out e, out belt, out supply);
            Assert.True(Traffic.TryInsertItem(supply, 19, Iron, 1, 5));
            host.Frames(2);
            Assert.Equal(-1, Traffic.PathOfBelt(supply).GetCargoIdAtRear());
            Assert.Equal(1, Traffic.spraycoaterPool[id].incCount);
            Assert.Equal(1, QualityData.GetRecyclerState(P, e).Points);
            Assert.True(GameSave.SaveCurrentGame("logistics-recycler"));

            host.NewGame();
            Assert.Equal(0, QualityData.GetRecyclerState(P, e).Points);
            Assert.True(GameSave.LoadCurrentGame("logistics-recycler"));
            Assert.Equal(1, QualityData.GetRecyclerState(P, e).Points);
            Assert.True(GameSave.LoadCurrentGame("logistics-empty"));
            Assert.Equal(0, QualityData.GetRecyclerState(P, e).Points);
        }

        // A coater that never had proliferator: the 8-point pack funds 2 sprays of 1 point, and they spray.
        [Fact]
        public void Recycler_sprays_in_a_fresh_coater_spray_the_cargo_belt()
        {
            host.NewGame();
            int e, belt, supply;
            Coater(0, out e, out belt, out supply);
            Assert.True(Traffic.TryInsertItem(supply, 19, Gear, 1, 8));
            host.Frames(2);
            Assert.True(Traffic.TryInsertItem(belt, -15, Iron, 2, 0));
            host.Frames(20);
            Assert.Equal(new List<int> { 1 }, Points(belt));
        }

        // A coater loaded with 588 sprays has room for 12 more; a 0-point pack is not harvested.
        [Theory]
        [InlineData(49, 4, 60, 600, 12, true)]   // 60 points = 15 sprays, 12 fit; 12 points stay
        [InlineData(0, 2, 1, 0, 0, false)]      // 1 point over 2 items: 0 per item, left on the belt
        public void Recycler_funds_only_what_fits(int preload, int stack, int inc, int incCount, int account, bool harvested)
        {
            host.NewGame();
            int e, belt, supply;
            int id = Coater(0, out e, out belt, out supply);
            if (preload > 0)
            {
                Assert.True(Traffic.TryInsertItem(supply, 19, ProlifI, (byte)preload, 0));
                host.Frames(1);
            }
            Assert.True(Traffic.TryInsertItem(supply, 19, Iron, (byte)stack, (byte)inc));
            host.Frames(2);
            Assert.Equal(incCount, Traffic.spraycoaterPool[id].incCount);
            Assert.Equal(account, QualityData.GetRecyclerState(P, e).Points);
            Assert.Equal(harvested, Traffic.PathOfBelt(supply).GetCargoIdAtRear() < 0);
        }
    }
}
