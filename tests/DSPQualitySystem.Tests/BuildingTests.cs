using System.Linq;
using UnityEngine;
using Xunit;

namespace DSPQualitySystem.Tests
{
    // Buildings carry the quality of the items that built them. Every building here is placed the way
    // the player or the game places it (hand build, blueprint paste, drones, instant build); the only
    // direct factory calls are prebuilds needing 2 items (AddPrebuildDataWithComponents, as a paste would
    // leave them) and the drones' repair cache, which nothing in the stand-in fills.
    [Collection("host")]
    public class BuildingTests
    {
        private const int Assembler = 2303;   // a building item (CanBuild)
        private const int Box = 2101;          // storage box building
        private const int Ore = 1001;          // not a building item
        private readonly HostFixture host;
        public BuildingTests(HostFixture host) { this.host = host; }

        private static Player P { get { return GameMain.mainPlayer; } }
        private static PlanetFactory F { get { return P.factory; } }
        private static int PlanetId { get { return F.planetId; } }
        private static ConstructionModuleComponent Drones { get { return P.mecha.constructionModule; } }

        private static void Give(StorageComponent s, int item, int count, int inc)
        {
            int remain;
            s.AddItemStacked(item, count, inc, out remain);
        }

        private static int GridOf(int item, int inc)
        {
            StorageComponent.GRID[] g = P.package.grids;
            for (int i = 0; i < g.Length; i++) if (g[i].itemId == item && g[i].count > 0 && g[i].inc == inc) return i;
            return -1;
        }

        private static int[] Grids(StorageComponent s, int item)
        {
            return Enumerable.Range(0, s.size).Where(i => s.grids[i].itemId == item && s.grids[i].count > 0).ToArray();
        }

        // Click-builds n previews of the item held in hand; returns the new prebuild ids.
        private static int[] HandBuild(int item, int n)
        {
            BuildTool_Click tool = P.controller.actionBuild.clickTool;
            tool.buildPreviews.Clear();
            for (int i = 0; i < n; i++)
                tool.buildPreviews.Add(new BuildPreview { item = LDB.items.Select(item), lpos = new Vector3(10f * i, 0f, 0f) });
            tool.CreatePrebuilds();
            return tool.buildPreviews.Select(bp => -bp.objId).ToArray();
        }

        private static int[] Paste(int item, int n)
        {
            BuildTool_BlueprintPaste tool = P.controller.actionBuild.blueprintPasteTool;
            tool.blueprint = new BlueprintData
            {
                buildings = Enumerable.Range(0, n).Select(i => new BlueprintBuilding { index = i, itemId = item, localOffset = new Vector3(i, 5f, 0f) }).ToArray(),
            };
            tool.CreatePrebuilds();
            return tool.buildPreviews.Select(bp => -bp.objId).ToArray();
        }

        // The entity built last (entities are only made by the builds of the test).
        private static int LastEntity() { return F.entityCursor - 1; }

        private static byte Level(int entityId) { return QualityData.GetBuildingInc(PlanetId, entityId); }

        // Job 1: hand build with hand items of per-item quality 4; a removed prebuild drops its entry.
        [Fact]
        public void Hand_build_gives_buildings_the_quality_of_the_hand_items()
        {
            host.NewGame();
            Give(P.package, Assembler, 3, 12);
            P.SetHandItems(Assembler, 3, GridOf(Assembler, 12));
            int[] pb = HandBuild(Assembler, 2);
            Assert.All(pb, id => Assert.True(id > 0));
            host.Frames(1);   // drones build the paid prebuilds
            Assert.Equal(new byte[] { 4, 4 }, new[] { Level(1), Level(2) });
            Assert.Equal(Assembler, F.entityPool[2].protoId);

            int removed = HandBuild(Assembler, 1)[0];
            P.controller.actionBuild.DoDismantleObject(-removed);
            Assert.Equal(0, QualityData.TakePrebuildInc(removed));
            Assert.Equal(1, P.package.GetItemCount(Assembler));
        }

        // Job 2: hand build (hand swap) and paste (best-grid take) use the best stack first.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Best_quality_stack_is_used_first(bool paste)
        {
            host.NewGame();
            Give(P.package, Assembler, 2, 14);   // grid 0: per-item 7
            Give(P.package, Assembler, 5, 0);    // grid 1: plain, the tail
            if (!paste) P.SetHandItems(Assembler, 5, GridOf(Assembler, 0));
            int pb = paste ? Paste(Assembler, 1)[0] : HandBuild(Assembler, 1)[0];
            Assert.True(pb > 0);
            host.Frames(1);
            Assert.Equal(7, Level(LastEntity()));
            Assert.Equal(1, P.package.grids[GridOf(Assembler, 7)].count);
            Assert.Equal(5, P.package.grids[GridOf(Assembler, 0)].count);
        }

        // Job 3: drones pay a ghost prebuild from the package; the building gets the paid quality.
        [Fact]
        public void Drones_paying_a_ghost_prebuild_give_it_the_paid_quality()
        {
            host.NewGame();
            int pb = Paste(Assembler, 1)[0];
            Assert.Equal(1, F.prebuildPool[pb].itemRequired);
            host.Frames(1);
            Assert.Equal(1, F.entityCursor);   // nothing to pay with yet
            Give(P.package, Assembler, 1, 6);
            host.Frames(1);
            Assert.Equal(Assembler, F.entityPool[LastEntity()].protoId);
            Assert.Equal(6, Level(LastEntity()));
        }

        // Notes g3 §2(e): payments at inc 0 count as items in the average (seen: 0 then 10 gave 10).
        [Theory]
        [InlineData(0, 10, 5)]
        [InlineData(0, 0, 0)]
        public void Split_payments_average_over_every_paid_item(int firstInc, int secondInc, int level)
        {
            host.NewGame();
            int pb = F.AddPrebuildDataWithComponents(new PrebuildData { protoId = Assembler, itemRequired = 2 });
            Give(P.package, Assembler, 1, firstInc);
            host.Frames(1);
            Assert.Equal(1, F.prebuildPool[pb].itemRequired);
            Give(P.package, Assembler, 1, secondInc);
            host.Frames(1);
            Assert.NotEqual(pb, F.prebuildPool[pb].id);   // built
            Assert.Equal(level, Level(LastEntity()));
        }

        // Job 4: a cached build target that went away (dismantled) is pruned before the drones launch.
        // Once an unpaid ghost has taken its id, it is a live prebuild still waiting for its item, and
        // the drones launch to it.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Stale_build_targets_are_pruned_before_drones_launch(bool reusedByGhost)
        {
            host.NewGame();
            for (int i = 0; i < 5; i++) F.AddPrebuildDataWithComponents(new PrebuildData { protoId = Assembler, pos = new Vector3(i, 0f, 0f) });
            int mark = host.LogMark;
            host.Frames(1);   // builds the first group of 4; prebuild 5 stays cached
            Assert.Equal(4, F.entityCursor - 1);
            Assert.Equal(5, Drones.buildTargets[0].objectId);
            P.controller.actionBuild.DoDismantleObject(-5);
            P.package.Clear();
            if (reusedByGhost) Assert.Equal(5, Paste(Assembler, 1)[0]);
            long launched = Drones.dronesLaunched;
            host.Frames(1);
            Assert.Equal(launched + (reusedByGhost ? 1 : 0), Drones.dronesLaunched);
            Assert.Equal(0, Drones.buildTargets[0].objectId);
            Assert.Equal(!reusedByGhost, host.LogSince(mark).Contains("[QSystem][construction] dropped stale build target group=0 ids=5/0/0/0"));
        }

        [Fact]
        public void Repair_target_of_a_dismantled_building_is_pruned()
        {
            host.NewGame();
            Give(P.package, Assembler, 1, 0);
            P.SetHandItems(Assembler, 1, GridOf(Assembler, 0));
            HandBuild(Assembler, 1);
            host.Frames(1);
            int e = LastEntity();
            F.constructionSystem.constructStats.buffer[1] = new ConstructStat { id = 1, entityId = e };
            Drones.repairTargets[0] = new ConstructTargetExtra { objectId = 1, value = 1f };
            Drones.repairTargetTotalCount = 1;
            P.controller.actionBuild.DoDismantleObject(e);
            long launched = Drones.dronesLaunched;
            host.Frames(1);
            Assert.Equal(launched, Drones.dronesLaunched);
            Assert.Equal(0, Drones.repairTargetTotalCount);
            Assert.Equal(0, Drones.repairTargets[0].objectId);
        }

        private void InstantBuild(int prebuildId)
        {
            VFInput.instantConstruct = true;
            try
            {
                P.controller.actionInspect.SetHover(-prebuildId);
                host.Frames(1);
            }
            finally { VFInput.instantConstruct = false; }
        }

        // Job 5: instant build of a hovered ghost takes the best stack from the package.
        [Fact]
        public void Instant_build_gives_the_building_the_quality_of_the_items_taken()
        {
            host.NewGame();
            int pb = Paste(Assembler, 1)[0];
            Give(P.package, Assembler, 1, 9);
            Give(P.package, Assembler, 3, 0);
            InstantBuild(pb);
            Assert.Equal(1, F.entityCursor - 1);
            Assert.Equal(9, Level(1));
            Assert.Equal(new[] { 3 }, Grids(P.package, Assembler).Select(i => P.package.grids[i].count).ToArray());
        }

        // Notes g4 §2(e)2: the best-grid take must go on to other grids when the best holds fewer.
        [Fact]
        public void Instant_build_needing_more_than_the_best_stack_takes_the_rest_from_other_stacks()
        {
            host.NewGame();
            int pb = F.AddPrebuildDataWithComponents(new PrebuildData { protoId = Assembler, itemRequired = 2 });
            Give(P.package, Assembler, 1, 10);
            Give(P.package, Assembler, 4, 0);
            InstantBuild(pb);
            Assert.Equal(1, F.entityCursor - 1);
            Assert.Equal(5, Level(1));
            Assert.Equal(3, P.package.GetItemCount(Assembler));
        }

        // Job 6: dismantling returns the item with the building's quality as inc (before the entry
        // is dropped); a plain building refunds a plain item.
        [Theory]
        [InlineData(12, 4)]
        [InlineData(0, 0)]
        public void Dismantle_refunds_the_item_at_the_building_quality(int handInc, int level)
        {
            host.NewGame();
            Give(P.package, Assembler, 3, handInc);
            P.SetHandItems(Assembler, 3, GridOf(Assembler, handInc));
            HandBuild(Assembler, 1);
            host.Frames(1);
            int e = LastEntity();
            Assert.Equal(level, Level(e));
            P.package.Clear();
            P.controller.actionBuild.DoDismantleObject(e);
            Assert.NotEqual(e, F.entityPool[e].id);
            Assert.Equal(0, Level(e));
            int g = GridOf(Assembler, level);
            Assert.True(g >= 0);
            Assert.Equal(1, P.package.grids[g].count);
        }

        // Job 7: building stacks of different per-item quality stay apart in the package, also when
        // sorted; a non-building item merges.
        [Fact]
        public void Package_keeps_building_stacks_of_different_quality_apart()
        {
            host.NewGame();
            P.TryAddItemToPackage(Assembler, 2, 0, true, 0, false);
            P.TryAddItemToPackage(Assembler, 2, 20, true, 0, false);
            P.TryAddItemToPackage(Assembler, 1, 0, true, 0, false);
            P.TryAddItemToPackage(Ore, 2, 0, true, 0, false);
            P.TryAddItemToPackage(Ore, 2, 8, true, 0, false);
            P.package.Sort(true);
            int[] b = Grids(P.package, Assembler);
            Assert.Equal(2, b.Length);
            Assert.Equal(new[] { "3/0", "2/20" }, b.Select(i => P.package.grids[i].count + "/" + P.package.grids[i].inc).OrderBy(s => s).Reverse().ToArray());
            int[] o = Grids(P.package, Ore);
            Assert.Single(o);
            Assert.Equal(4, P.package.grids[o[0]].count);
        }

        // Where isolation applies (package; plain boxes with isolateStorageContainers; not filtered
        // boxes) and each cfg switch turning it off. Stacks: 2 at inc 0 + 2 at inc 20, then sorted.
        // An empty package grid filtered to another item takes none of them.
        [Theory]
        [InlineData("package", false, true, 1)]
        [InlineData("filtered package", true, true, 1)]
        [InlineData("box", true, true, 2)]
        [InlineData("box", true, false, 1)]
        [InlineData("filtered box", true, true, 1)]
        public void Isolation_scope_and_switches(string where, bool isolateStacks, bool isolateBoxes, int stacks)
        {
            host.NewGame();
            StorageComponent s = P.package;
            if (where == "filtered package") s.grids[0].filter = Ore;
            else if (where != "package")
            {
                int e = F.AddEntityDataWithComponents(new EntityData { protoId = Box }, 0);
                s = F.factoryStorage.storagePool[F.entityPool[e].storageId];
                if (where == "filtered box") s.grids[s.size - 1].filter = Ore;
            }
            QualityConfig.IsolateBuildingStacks.Value = isolateStacks;
            QualityConfig.IsolateStorageContainers.Value = isolateBoxes;
            try
            {
                Give(s, Assembler, 2, 0);
                Give(s, Assembler, 2, 20);
                s.Sort(true);
                Assert.Equal(stacks, Grids(s, Assembler).Length);
                Assert.Equal(4, s.GetItemCount(Assembler));
            }
            finally
            {
                QualityConfig.IsolateBuildingStacks.Value = true;
                QualityConfig.IsolateStorageContainers.Value = true;
            }
        }
    }
}
