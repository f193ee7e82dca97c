using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using ProjectOrbitalRing.Patches.Logic.OrbitalRing;
using UnityEngine;
using Xunit;

namespace DSPQualitySystem.Tests
{
    /// <summary>
    /// Config file, save and load, new game, dev probes and the ring-mod compat, each run through the
    /// host and the stand-in game. Buildings are created through the stand-in factory's own
    /// AddEntityDataWithComponents; quality state is set with QualityData's setters as the save loader does.
    /// </summary>
    [Collection("host")]
    public class StartConfigSaveTests
    {
        /// <summary>
        /// This is the local planet's id in the host's new game, the same id the F9 probe log and
        /// the sidecar's "planets" key use.
        /// </summary>
        private const int Planet = 101;
        private readonly HostFixture host;
        public StartConfigSaveTests(HostFixture host) { this.host = host; }

        /// <summary>
        /// Reads the local planet on every use, so after host.NewGame it refers to the new game's
        /// factory and not a stale one.
        /// </summary>
        private static PlanetFactory Factory { get { return GameMain.localPlanet.factory; } }

        // QualityData's filter-rule members are internal.
        private static int Filters(string name, params int[] args)
        {
            // Finds the member by name and parameter count. Single throws if no overload or more
            // than one has that count.
            MethodInfo m = typeof(QualityData).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Single(x => x.Name == name && x.GetParameters().Length == args.Length);
            // The int arguments are boxed one by one to match the parameter list. A setter returns
            // void, so this helper reports 0 for it.
            object r = m.Invoke(null, args.Cast<object>().ToArray());
            return r is int ? (int)r : 0;
        }

        private static int Place(int protoId)
        {
            return Factory.AddEntityDataWithComponents(new EntityData { protoId = protoId, rot = Quaternion.identity }, 0);
        }

        // ---- config file (start command as a subprocess in its own folder) ----

        private string RunStart(string work)
        {
            // The test binary sits in bin/<configuration>/<framework>, so the parent folder's name
            // selects the GameHost build of the same configuration.
            string config = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
            string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "../../../../../stubs/GameHost/bin", config, "net48/GameHost.exe"));
            // The host runs under mono in the work folder, so BepInEx/config resolves inside that
            // folder and starts never share a config.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" --frames 31")
            {
                WorkingDirectory = work, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            using (var p = Process.Start(psi))
            {
                // Standard output and standard error are joined so assertions can search, and
                // failures can show, everything the host printed.
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                // A non-zero exit fails the test, with the host's full output as the message.
                Assert.True(p.ExitCode == 0, output);
                return output;
            }
        }

        private static Dictionary<string, string> CfgValues(string path)
        {
            var d = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                // Comment lines, section headers and lines without '=' are skipped. Keys and
                // values are trimmed, and a key that appears twice makes Add throw.
                if (line.StartsWith("#") || line.StartsWith("[") || eq < 0) continue;
                d.Add(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
            }
            return d;
        }

        private string NewWorkFolder(string name)
        {
            // A GUID suffix keeps every run's folder unique under host.Root. The config subfolder
            // is created up front because the host writes its cfg there.
            string work = Path.Combine(host.Root, name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(work, "BepInEx/config"));
            return work;
        }

        [Fact]
        public void First_start_writes_the_16_keys_and_an_edited_value_takes_effect_on_the_next_start()
        {
            string work = NewWorkFolder("cfg");
            string cfg = Path.Combine(work, "BepInEx/config/dsp.qualitysystem.cfg");
            string first = RunStart(work);
            var values = CfgValues(cfg);
            // Comparing the sorted lists requires exactly the player keys: none missing and none
            // extra.
            Assert.Equal(QualityConfigText.PlayerKeys.OrderBy(k => k), values.Keys.OrderBy(k => k));
            Assert.Equal("true", values["speedBonus"]);
            Assert.Contains("[QSystem][speed] speed bonus armed", first);
            Assert.Contains("[QSystem][orbitalring] NOT ARMED", first);   // the ring mod is not beside the host
            Assert.Contains("[QSystem] === startup report complete ===", first);

            // Replace only matches if the host wrote "key = value" with single spaces. If nothing
            // matches, the later asserts fail.
            string text = File.ReadAllText(cfg).Replace("speedBonus = true", "speedBonus = false")
                .Replace("itemQualityBadgeStyle = number", "itemQualityBadgeStyle = dot");
            File.WriteAllText(cfg, text);
            // The second start must read the edited file, which shows up as the disabled speed
            // bonus and the dot badge style in its report.
            string second = RunStart(work);
            Assert.Contains("reason: speedBonus disabled by config", second);
            Assert.Contains("itemQualityBadgeStyle=dot", second);
            Assert.Equal("false", CfgValues(cfg)["speedBonus"]);
        }

        [Fact]
        public void Older_layout_is_rewritten_with_the_players_values_and_its_orphans_dropped()
        {
            string work = NewWorkFolder("cfg-old");
            string cfg = Path.Combine(work, "BepInEx/config/dsp.qualitysystem.cfg");
            // Five old keys are given. Two are player keys and keep their values, so the other
            // three are the legacy keys the log says were dropped.
            File.WriteAllText(cfg, "[quality]\nenabled = true\nincPerPoint = 100\nlabSpeedBonus = false\ntenPointHaloSize = 1.5\n" +
                                   "[debug]\ndebugProbes = false\n");
            string output = RunStart(work);
            Assert.Contains("[QSystem][config] rewrote cfg with cleaned Chinese layout (16 keys, dropped 3 legacy keys)", output);
            var values = CfgValues(cfg);
            Assert.Equal(QualityConfigText.PlayerKeys.OrderBy(k => k), values.Keys.OrderBy(k => k));
            Assert.Equal("false", values["labSpeedBonus"]);
            Assert.Equal("1.5", values["tenPointHaloSize"]);
            // A player key absent from the old file gets its default, which is true for
            // speedBonus.
            Assert.Equal("true", values["speedBonus"]);
            // The startup report prints booleans in .NET casing and floats with two decimals.
            Assert.Contains("labSpeedBonus=False", output);
            Assert.Contains("tenPointHaloSize=1.50", output);
        }

        // ---- save and load ----

        private sealed class Layout
        {
            /// <summary>
            /// Entity ids of the placed buildings, kept so the state can be checked again after a
            /// new game or a load.
            /// </summary>
            public int Assembler, Sorter, Splitter, Coater;
        }

        // An assembler, a sorter, a splitter and a coater with every kind of saved quality state.
        private static Layout PlaceWithQuality()
        {
            var l = new Layout { Assembler = Place(2303), Sorter = Place(2011), Splitter = Place(2020), Coater = Place(2314) };
            // The assembler and the coater get building quality, so a save counts two buildings.
            QualityData.SetBuildingInc(Planet, l.Assembler, 7);
            QualityData.SetBuildingInc(Planet, l.Coater, 3);
            // The pool holds 24 points over 4 items, and an input level is set, so the pool and
            // input fields are saved too.
            QualityData.SetPool(Planet, l.Assembler, 24, 4);
            QualityData.SetInputLevel(Planet, l.Assembler, 5);
            Filters("SetSorterMin", Planet, l.Sorter, 6);
            // Splitter slot 2 gets a rule packed from item 1101 and level 4. The round trip
            // compares the packed int.
            Filters("SetSplitterRule", Planet, l.Splitter, 2, QualityMath.PackSplitterRule(1101, 4));
            // Recycler points go on the coater, which is a different kind of state from its
            // building level.
            QualityData.AddRecyclerPoints(Planet, l.Coater, 11);
            return l;
        }

        private static void AssertCleared(Layout l)
        {
            Assert.Equal(0, QualityData.GetBuildingInc(Planet, l.Assembler));
            Assert.Equal(0, QualityData.GetPoolInc(Planet, l.Assembler));
            // An input level of -1 means none is set, while every other cleared value reads 0.
            Assert.Equal(-1, QualityData.GetInputLevel(Planet, l.Assembler));
            Assert.Equal(0, Filters("GetSorterMin", Planet, l.Sorter));
            Assert.Equal(0, Filters("GetSplitterRule", Planet, l.Splitter, 2));
            Assert.Equal(0, QualityData.GetRecyclerState(Planet, l.Coater).Points);
        }

        /// <summary>
        /// Eight hex characters from a GUID keep save names apart between tests and runs.
        /// </summary>
        private static string SaveName(string what) { return what + "-" + Guid.NewGuid().ToString("N").Substring(0, 8); }

        // Start of the quality trailer ("QSYS", version 1, length, payload, checksum) that ends the file.
        private static int TrailerStart(byte[] b)
        {
            // Scans backward from the last offset where the 16 bytes of header and checksum still
            // fit. An offset is accepted only if its magic and version 1 match and its declared
            // length ends exactly at the file end. Returns -1 when no trailer is found.
            for (int i = b.Length - 16; i >= 0; i--)
                if (BitConverter.ToInt32(b, i) == 0x53595351 && BitConverter.ToInt32(b, i + 4) == 1 &&
                    i + 16 + BitConverter.ToInt32(b, i + 8) == b.Length) return i;
            return -1;
        }

        [Fact]
        public void Save_appends_the_trailer_and_load_restores_every_kind_of_quality_state()
        {
            host.NewGame();
            Layout l = PlaceWithQuality();
            string name = SaveName("full");
            int mark = host.LogMark;
            Assert.True(GameSave.SaveCurrentGame(name));
            byte[] bytes = File.ReadAllBytes(GameSave.SavePath(name));
            Assert.True(TrailerStart(bytes) > 0);
            // The log counts two buildings with quality (assembler and coater) and one pool (the
            // assembler's).
            Assert.Contains("[QSystem][save] embedded quality trailer written ('" + name + "'): planets=1 buildings=2 pools=1", host.LogSince(mark));

            // Starting a new game first, and checking that it is cleared, shows the values below
            // come from the load and not from leftover memory.
            host.NewGame();
            AssertCleared(l);
            Assert.True(GameSave.LoadCurrentGame(name));
            // The values are read after 60 ticked frames, so they must also survive the factory
            // running.
            host.Frames(60);
            Assert.Equal(7, QualityData.GetBuildingInc(Planet, l.Assembler));
            Assert.Equal(3, QualityData.GetBuildingInc(Planet, l.Coater));
            Assert.Equal(24, QualityData.GetPoolInc(Planet, l.Assembler));
            Assert.Equal(4, QualityData.GetPoolCount(Planet, l.Assembler));
            Assert.Equal(5, QualityData.GetInputLevel(Planet, l.Assembler));
            Assert.Equal(6, Filters("GetSorterMin", Planet, l.Sorter));
            Assert.Equal(QualityMath.PackSplitterRule(1101, 4), Filters("GetSplitterRule", Planet, l.Splitter, 2));
            Assert.Equal(11, QualityData.GetRecyclerState(Planet, l.Coater).Points);
            string log = host.LogSince(mark);
            Assert.Contains("[QSystem][save] embedded quality trailer used ('" + name + "')", log);
            Assert.DoesNotContain("startup report", log); // the report runs once per process, not per game
        }

        [Fact]
        public void Rules_and_recycler_points_on_a_planet_without_building_quality_survive_the_save()
        {
            // No building here gets a quality level, so the trailer must still carry the sorter
            // rule and the recycler points on their own.
            host.NewGame();
            int sorter = Place(2011), coater = Place(2314);
            host.Frames(10);
            Filters("SetSorterMin", Planet, sorter, 6);
            QualityData.AddRecyclerPoints(Planet, coater, 9);
            string name = SaveName("rules-only");
            Assert.True(GameSave.SaveCurrentGame(name));
            host.NewGame();
            Assert.True(GameSave.LoadCurrentGame(name));
            Assert.Equal(6, Filters("GetSorterMin", Planet, sorter));
            Assert.Equal(9, QualityData.GetRecyclerState(Planet, coater).Points);
        }

        [Theory]
        [InlineData("vanilla", "no embedded quality trailer ('{0}'): no trailer (end of stream), vanilla save")]
        [InlineData("name", "embedded quality trailer ('{0}') -> ignored: gameName mismatch: file='{1}' expected='{0}'")]
        [InlineData("seed", "embedded quality trailer ('{0}') -> ignored: seed mismatch: file=1 expected=2")]
        public void A_save_without_a_matching_trailer_loads_with_quality_cleared(string kind, string reason)
        {
            host.NewGame();
            Layout l = PlaceWithQuality();
            // For "name", the bytes are written under a new save name while the trailer keeps the
            // source name, which causes the gameName mismatch. The other kinds reuse the source
            // name.
            string source = SaveName(kind + "-src"), target = kind == "name" ? SaveName(kind) : source;
            Assert.True(GameSave.SaveCurrentGame(source));
            byte[] bytes = File.ReadAllBytes(GameSave.SavePath(source));
            // Cutting the file at the trailer start leaves a plain save with no trailer.
            if (kind == "vanilla") bytes = bytes.Take(TrailerStart(bytes)).ToArray();
            if (kind == "seed")
            {
                // A seed-2 game is saved under the same name. Its game bytes are then joined to
                // the seed-1 trailer, so the file's trailer says seed 1 while the game it loads
                // has seed 2.
                Assert.True(GameHost.Host.NewGame(2));
                Assert.True(GameSave.SaveCurrentGame(source));
                byte[] other = File.ReadAllBytes(GameSave.SavePath(source));
                bytes = other.Take(TrailerStart(other)).Concat(bytes.Skip(TrailerStart(bytes))).ToArray();
                // A fresh game with quality placed again gives the load something to clear, since
                // the seed-2 game had replaced the first layout.
                host.NewGame();
                l = PlaceWithQuality();
            }
            File.WriteAllBytes(GameSave.SavePath(target), bytes);

            int mark = host.LogMark;
            Assert.True(GameSave.LoadCurrentGame(target));
            // {0} is the name being loaded and {1} the name the trailer was written under.
            Assert.Contains(string.Format(reason, target, source), host.LogSince(mark));
            // A rejected or missing trailer still leaves no quality from the previous game behind.
            AssertCleared(l);
        }

        [Fact]
        public void Legacy_sidecar_applies_to_a_save_without_trailer_and_goes_once_the_trailer_is_used()
        {
            host.NewGame();
            int eid = Place(2303);
            string name = SaveName("legacy");
            Assert.True(GameSave.SaveCurrentGame(name));
            byte[] bytes = File.ReadAllBytes(GameSave.SavePath(name));
            // The trailer is cut off so the save looks vanilla, and the sidecar is the only source
            // of quality.
            File.WriteAllBytes(GameSave.SavePath(name), bytes.Take(TrailerStart(bytes)).ToArray());
            // The sidecar path is the config folder, then DSPQualitySystem/saves, then the save
            // name with .json.
            string sidecar = Path.Combine(Paths.ConfigPath, "DSPQualitySystem", "saves", name + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(sidecar));
            // The sidecar holds one building entry for the placed assembler, with its entity id
            // and level, under planet 101 and seed 1.
            Func<int, string> doc = level => "{\"version\":1,\"gameName\":\"" + name + "\",\"seed\":1,\"planets\":{\"101\":{\"buildings\":[{\"e\":" + eid + ",\"i\":" + level + "}]}}}";
            File.WriteAllText(sidecar, doc(8));

            int mark = host.LogMark;
            Assert.True(GameSave.LoadCurrentGame(name));
            Assert.Equal(8, QualityData.GetBuildingInc(Planet, eid));
            Assert.Contains("[QSystem][save] loaded legacy sidecar", host.LogSince(mark));
            // Loading from the sidecar leaves the file in place.
            Assert.True(File.Exists(sidecar));

            Assert.True(GameSave.SaveCurrentGame(name));
            // Saving writes the trailer and deletes the sidecar.
            Assert.False(File.Exists(sidecar));

            Directory.CreateDirectory(Path.GetDirectoryName(sidecar));
            // A new sidecar with level 2 must be ignored, because the save now has a trailer.
            // Level 8 stays and the sidecar is removed again.
            File.WriteAllText(sidecar, doc(2));
            Assert.True(GameSave.LoadCurrentGame(name));
            Assert.Equal(8, QualityData.GetBuildingInc(Planet, eid));
            Assert.False(File.Exists(sidecar));
        }

        // ---- new game ----

        [Fact]
        public void New_game_clears_all_quality_state_of_the_last_one()
        {
            host.NewGame();
            Layout l = PlaceWithQuality();
            // A prebuild value is set too, so the check covers state kept outside the placed
            // buildings.
            QualityData.SetPrebuildInc(5, 9);
            int mark = host.LogMark;
            host.NewGame();
            host.Frames(2);
            Assert.Contains("[QSystem][save] new game: quality data cleared", host.LogSince(mark));
            AssertCleared(l);
            Assert.Equal(0, QualityData.TakePrebuildInc(5));
        }

        // ---- dev probes ----

        private string PressAll()
        {
            int mark = host.LogMark;
            // Each of the eight keys from F5 to F12 is pressed and released, then one frame runs,
            // so every key is handled in its own frame.
            for (KeyCode k = KeyCode.F5; k <= KeyCode.F12; k++)
            {
                Input.HostPress(k);
                Input.HostRelease(k);
                host.Frames(1);
            }
            return host.LogSince(mark);
        }

        [Fact]
        public void Dev_keys_F5_to_F12_dump_and_inject_only_with_DSPQS_DEV()
        {
            host.NewGame();
            // Only the generator (level 3) and the smelter (level 5) get quality. The aimed
            // assembler starts at 0 and is the hover target for the probes.
            int gen = Place(2208), smelter = Place(2302), aimed = Place(2303);
            QualityData.SetBuildingInc(Planet, gen, 3);
            QualityData.SetBuildingInc(Planet, smelter, 5);
            Player player = GameMain.mainPlayer;
            player.TryAddItemToPackage(1101, 10, 0, false, 0, false);
            // Ten ingots with 0 points go into the package and the hand, giving the probes items
            // to inject into.
            player.SetHandItems(1101, 10, 0);
            player.controller.actionInspect.SetHover(aimed);

            string quiet = PressAll();
            Assert.DoesNotContain("[Probe]", quiet);
            // Without the variable no probe logs anything and the hand keeps 0 points.
            Assert.Equal(0, player.inhandItemInc);

            // The variable is set only around the second pass and cleared in finally, so later
            // tests never see it.
            Environment.SetEnvironmentVariable("DSPQS_DEV", "1");
            string log;
            try { log = PressAll(); }
            finally { Environment.SetEnvironmentVariable("DSPQS_DEV", null); }
            for (int f = 5; f <= 12; f++) Assert.Contains("[Probe][F" + f + "]", log);
            Assert.Contains("[Probe][F9] planet=101 entities=2 buildingInc ", log);
            // The probe prints a count per level: one building at 3, none at 4 and one at 5.
            Assert.Contains(" 3=1 4=0 5=1 ", log);
            // After injection, the 10 items in hand and in the first package grid each carry 4
            // points: 10 × 4 = 40. The aimed building is raised to level 4.
            Assert.Equal(40, player.inhandItemInc);
            Assert.Equal(40, player.package.grids[0].inc);
            Assert.Equal(4, QualityData.GetBuildingInc(Planet, aimed));
        }

        // ---- ring-mod compat ----

        // A powered maker runs `cycles` cycles of the recipe on input carrying `incPerItem` points each; the
        // ring's slot 0 holds it (elevator: paired with an elevator store for the product).
        private int RunRingMaker(int protoId, int recipeId, int incPerItem, bool elevator, out EquatorRing ring, out int assemblerId)
        {
            host.NewGame();
            // A geothermal station powers the maker.
            Place(2208);
            int eid = Place(protoId);
            FactorySystem fs = Factory.factorySystem;
            assemblerId = Factory.entityPool[eid].assemblerId;
            RecipeProto r = LDB.recipes.Select(recipeId);
            fs.assemblerPool[assemblerId].SetRecipe(r.ID, r.Type, new RecipeExecuteData(r.Items, r.ItemCounts, r.Results, r.ResultCounts, r.TimeSpend));
            for (int i = 0; i < r.Items.Length; i++)
            {
                // Filling the inputs with two cycles' worth, each carrying incPerItem points per
                // item, makes the maker run exactly two cycles.
                fs.assemblerPool[assemblerId].served[i] = 2 * r.ItemCounts[i];
                fs.assemblerPool[assemblerId].incServed[i] = 2 * r.ItemCounts[i] * incPerItem;
            }
            // Four recipe durations plus 10 frames leave room for both cycles to finish before the
            // ring is attached.
            host.Frames(4 * r.TimeSpend + 10);
            ring = new EquatorRing(1);
            // Slot 0 pairs the maker with elevator 0 and a store for the product, or with no
            // elevator (-1 and no stores) when elevator is false.
            ring.SetPair(0, elevator ? 0 : -1, assemblerId, StationType.Assembler,
                elevator ? new[] { new StationStore { itemId = r.Results[0], max = 1000 } } : null);
            // The ring is registered on planet 101. Each test removes it in finally so later tests
            // do not see it.
            OrbitalStationManager.Instance.GetPlanetOrbitalRingData(Planet).Rings.Add(ring);
            return eid;
        }

        [Fact]
        public void Ring_shared_storage_takes_the_products_points_from_the_assemblers_pool()
        {
            EquatorRing ring; int aid;
            int eid = RunRingMaker(2302, 1, 4, false, out ring, out aid);
            try
            {
                Assert.Equal(2, Factory.factorySystem.assemblerPool[aid].produced[0]);
                // Two smelting cycles at 4 points per item leave 2 ingots and 2 × 4 = 8 points in
                // the pool.
                Assert.Equal(8, QualityData.GetPoolInc(Planet, eid));
                OrbitalRingStorageCalculate.ShareStorageForOrbitalAssembler(ref Factory.factorySystem.assemblerPool[aid], Factory.factorySystem);
                // Ring storage keeps item 1101 as {count, points}. The share moves both ingots
                // with all 8 points and empties the pool.
                Assert.Equal(new[] { 2, 8 }, ring.orbitalRingStorage.storageItem[1101]);
                Assert.Equal(0, QualityData.GetPoolInc(Planet, eid));
                Assert.Equal(0, QualityData.GetPoolCount(Planet, eid));
            }
            finally { OrbitalStationManager.Instance.GetPlanetOrbitalRingData(Planet).Rings.Remove(ring); }
        }

        [Theory]
        [InlineData(2302, 1, 2, false, 0)]  // smelting below 4 points: no points move
        [InlineData(2302, 1, 2, true, 0)]
        [InlineData(2302, 1, 4, true, 8)]   // smelting from 4 points up
        [InlineData(2303, 4, 2, true, 4)]   // other recipes move any level
        [InlineData(2303, 4, 2, false, 4)]
        public void Ring_moves_take_smelted_points_only_from_4_up(int protoId, int recipeId, int incPerItem, bool elevator, int expected)
        {
            EquatorRing ring; int aid;
            int eid = RunRingMaker(protoId, recipeId, incPerItem, elevator, out ring, out aid);
            try
            {
                int poolBefore = QualityData.GetPoolInc(Planet, eid);
                if (elevator) OrbitalAssembler.OrbitalAssemblerInternalUpdate(ref Factory.factorySystem.assemblerPool[aid], Planet);
                else OrbitalRingStorageCalculate.ShareStorageForOrbitalAssembler(ref Factory.factorySystem.assemblerPool[aid], Factory.factorySystem);
                // The elevator case reads the elevator's first store, and the other case reads the
                // single item in ring storage.
                int moved = elevator ? ring.GetElevatorStorage(0)[0].inc : ring.orbitalRingStorage.storageItem.Values.Single()[1];
                int count = elevator ? ring.GetElevatorStorage(0)[0].count : ring.orbitalRingStorage.storageItem.Values.Single()[0];
                Assert.Equal(2, count);
                Assert.Equal(expected, moved);
                // The pool loses every moved item's full points, even when the ring receives 0.
                Assert.Equal(poolBefore - 2 * incPerItem, QualityData.GetPoolInc(Planet, eid));   // moved items leave the pool at any level
            }
            finally { OrbitalStationManager.Instance.GetPlanetOrbitalRingData(Planet).Rings.Remove(ring); }
        }

        // Ingots moved below the smelting minimum leave the pool, so later ingots keep their own points.
        [Fact]
        public void Ring_products_moved_below_the_smelting_minimum_leave_the_pool()
        {
            EquatorRing ring; int aid;
            RunRingMaker(2302, 1, 2, false, out ring, out aid);
            try
            {
                AssemblerComponent[] pool = Factory.factorySystem.assemblerPool;
                // The first share moves the 2 ingots made at 2 points with 0 points, and they
                // leave the pool.
                OrbitalRingStorageCalculate.ShareStorageForOrbitalAssembler(ref pool[aid], Factory.factorySystem);
                pool[aid].served[0] = 2;
                // Two more inputs carrying 16 points (8 per item) run two more cycles.
                pool[aid].incServed[0] = 16;
                host.Frames(4 * LDB.recipes.Select(1).TimeSpend + 10);
                OrbitalRingStorageCalculate.ShareStorageForOrbitalAssembler(ref pool[aid], Factory.factorySystem);
                // Ring storage ends at 4 ingots with 16 points, so the second batch kept its own 8
                // points per ingot and was not lowered by the earlier 2-point ingots.
                Assert.Equal(new[] { 4, 16 }, ring.orbitalRingStorage.storageItem[1101]);
            }
            finally { OrbitalStationManager.Instance.GetPlanetOrbitalRingData(Planet).Rings.Remove(ring); }
        }

        [Fact]
        public void Ring_station_share_moves_stocks_above_32767_whole()
        {
            // Both the count and the points are 40000, which is above 32767.
            var station = new StationComponent { storage = new[] { new StationStore { itemId = 1101, count = 40000, inc = 40000, max = 50000 } } };
            var storage = new OrbitalRingStorage();
            OrbitalRingStorageCalculate.ShareStorageForOrbitalStation(ref station, ref storage);
            // The whole stock moves in one share, and the station is left empty.
            Assert.Equal(new[] { 40000, 40000 }, storage.storageItem[1101]);
            Assert.Equal(0, station.storage[0].count);
        }
    }
}
