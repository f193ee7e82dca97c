/*
 * Drives the plugin's UI features through the host game. Each test starts a new game, places
 * buildings, opens the vanilla windows or item picker, and clicks or holds keys as a player would.
 * Results are then read back through QualityData's tables (reached by reflection), the vanilla
 * components, the footer row added under the picker, or the log since a mark. Changed
 * QualityConfig values are put back and windows are closed in finally blocks, because every test
 * in the host collection shares one HostFixture and its UI.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace DSPQualitySystem.Tests
{
    // UI jobs through the host: the sorter window, the item picker footer, copy/paste and blueprints of
    // filter settings, item quality badges and the golden halo. Buildings are placed through the stand-in
    // factory's own calls (AddEntityDataWithComponents; a sorter's component is wired by the placer) and
    // building quality is set with QualityData.SetBuildingInc as the save loader does.
    [Collection("host")]
    public class UiTests : IDisposable
    {
        private const int SorterMk1 = 2011, SorterMk2 = 2012, Splitter = 2020, Box = 2101, IronIngot = 1101, Gear = 1102;
        private const string Row = "QSystemFilterPickerRow", SwitchText = "Switch/QSystemFilterPickerSwitchText";
        private readonly HostFixture host;
        public UiTests(HostFixture host) { this.host = host; }

        // The plugin's filter clipboard outlives a new game: a copy of nothing empties it for later tests.
        public void Dispose() { if (GameMain.localPlanet != null) F.CopyBuildingSetting(0); }

        /// <summary>
        /// These are read on every use, so after host.NewGame() they reach the new game's planet,
        /// factory and UI rather than an earlier one.
        /// </summary>
        private static PlanetFactory F { get { return GameMain.localPlanet.factory; } }
        private static int Pid { get { return GameMain.localPlanet.id; } }
        private static UIGame Ui { get { return UIRoot.instance.uiGame; } }

        /// <summary>
        /// Adds an entity at height 200 with no rotation and returns its entity id. The halo camera
        /// is aimed at this height.
        /// </summary>
        private static int Place(int protoId, float x = 0f, float z = 0f)
        {
            return F.AddEntityDataWithComponents(new EntityData { protoId = protoId, pos = new Vector3(x, 200f, z), rot = Quaternion.identity }, 0);
        }

        /// <summary>
        /// Returns the entity id and hands back the inserter id separately, because the sorter
        /// window's OpenFor takes the inserter id while the quality tables are keyed by entity id.
        /// </summary>
        private static int PlaceSorter(int filter, out int inserterId, int protoId = SorterMk1)
        {
            int e = Place(protoId);
            inserterId = F.factorySystem.NewInserterComponent(e, 0, 0, filter, 60);
            // Writes the new inserter id back into the entity, the link the placer would otherwise
            // make.
            F.entityPool[e].inserterId = inserterId;
            return e;
        }

        // The plugin's quality tables (QualityData's filter members are internal).
        private static int Q(string name, params object[] args)
        {
            // Looks the method up by name, including non-public statics, and invokes it. Setters
            // return nothing, so any non-int result becomes 0 and callers ignore it.
            object r = typeof(QualityData).GetMethod(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, args);
            return r is int ? (int)r : 0;
        }
        private static int SorterMin(int e) { return Q("GetSorterMin", Pid, e); }
        private static int Rule(int e, int port) { return Q("GetSplitterRule", Pid, e, port); }
        /// <summary>
        /// Stores one packed value per port, using the same PackSplitterRule encoding the
        /// assertions compare against.
        /// </summary>
        private static void SetRule(int e, int port, int item, int min) { Q("SetSplitterRule", Pid, e, port, QualityMath.PackSplitterRule(item, min)); }
        private static void SetMin(int e, int min) { Q("SetSorterMin", Pid, e, min); }

        /// <summary>
        /// The target must itself implement IPointerClickHandler. The event carries only the chosen
        /// button, with no raycast involved.
        /// </summary>
        private static void Click(Component target, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            ((IPointerClickHandler)target).OnPointerClick(new PointerEventData(EventSystem.current) { button = button });
        }

        /// <summary>
        /// Holds the modifier keys through the host's input for exactly one right-click and
        /// releases them in finally, so a failing click leaves no key held for later tests.
        /// </summary>
        private static void RightClickWith(Component target, params KeyCode[] keys)
        {
            foreach (KeyCode k in keys) Input.HostPress(k);
            try { Click(target, PointerEventData.InputButton.Right); }
            finally { foreach (KeyCode k in keys) Input.HostRelease(k); }
        }

        /// <summary>
        /// With no name, returns the footer row itself, or null when the picker has none. With a
        /// name it looks below the row: Footer("Plus") is
        /// QSystemFilterPickerRow/QSystemFilterPickerPlus, and Footer(SwitchText) reaches the
        /// caption inside the switch button.
        /// </summary>
        private static Transform Footer(string name = null) { return Ui.itemPicker.pickerTrans.Find(name == null ? Row : Row + "/QSystemFilterPicker" + name); }
        private static string FooterText(string name) { return Footer(name).GetComponent<Text>().text; }
        /// <summary>
        /// Clicks the footer button named by its suffix, such as Plus, Minus or Switch.
        /// </summary>
        private static void Press(string button) { Click(Footer(button).GetComponent<Button>()); }

        // ---- 1. sorter threshold in the sorter window ----

        [Fact]
        public void Sorter_window_steps_clears_and_captions_the_quality_threshold()
        {
            // Each test starts a fresh game so entity ids and quality tables from earlier tests do
            // not carry over.
            host.NewGame();
            int ins;
            int e = PlaceSorter(IronIngot, out ins);
            UIInserterWindow w = Ui.inserterWindow;
            w.OpenFor(F, ins);
            try
            {
                // One frame lets the window fill in its caption before the first check.
                host.Frames(1);
                Assert.Equal("Iron Ingot", w.filterText.text);
                // Shift+right-click steps the minimum up by one and wraps after 10. Steps 1 to 10
                // expect 1 to 10, and step 11 expects 11 % 11 = 0, where the caption loses its
                // suffix.
                for (int step = 1; step <= 11; step++)
                {
                    int expected = step % 11;
                    string caption = expected > 0 ? "Iron Ingot  品质≥" + expected : "Iron Ingot";
                    RightClickWith(w.filterButton, KeyCode.LeftShift);
                    Assert.Equal(expected, SorterMin(e));
                    Assert.Equal(caption, w.filterText.text);   // right after the click
                    host.Frames(1);
                    Assert.Equal(caption, w.filterText.text);   // after the window's own update
                }
                // Two more steps set the minimum to 2, so the Ctrl+Shift click below has a nonzero
                // value to clear.
                RightClickWith(w.filterButton, KeyCode.LeftShift);
                RightClickWith(w.filterButton, KeyCode.LeftShift);
                // Ctrl held together with Shift clears the threshold to 0 instead of stepping.
                RightClickWith(w.filterButton, KeyCode.LeftControl, KeyCode.LeftShift);
                Assert.Equal(0, SorterMin(e));
                // Right Shift counts as Shift too. This raises the minimum from 0 to 1, so the
                // reset button has a threshold to clear.
                RightClickWith(w.filterButton, KeyCode.RightShift);
                int mark = host.LogMark;
                // The vanilla reset button clears the plugin's threshold as well as the inserter's
                // own filter, and logs it with planet and entity ids.
                Click(w.resetFilterButton);
                host.Frames(1);
                Assert.Equal(0, SorterMin(e));
                Assert.Equal(0, F.factorySystem.inserterPool[ins].filter);
                Assert.Equal("不过滤", w.filterText.text);
                Assert.Contains("[QSystem][sorterfilter] ui threshold cleared by reset button p=" + Pid + " e=" + e, host.LogSince(mark));
            }
            finally { w._Close(); }
        }

        /// <summary>
        /// All cases start from a stored minimum of 4. A plain right-click leaves 4, Right Shift
        /// steps to 5, and Right Ctrl with Right Shift clears to 0. Left Shift after the window is
        /// closed leaves 4.
        /// </summary>
        [Theory]
        [InlineData(false, 4, new KeyCode[0])]                                  // plain right-click: no step
        [InlineData(false, 5, new[] { KeyCode.RightShift })]
        [InlineData(false, 0, new[] { KeyCode.RightControl, KeyCode.RightShift })]
        [InlineData(true, 4, new[] { KeyCode.LeftShift })]                      // window closed: handler gone
        public void Sorter_right_click_needs_shift_and_an_open_window(bool closeFirst, int expected, KeyCode[] keys)
        {
            host.NewGame();
            int ins;
            int e = PlaceSorter(0, out ins);
            SetMin(e, 4);
            UIInserterWindow w = Ui.inserterWindow;
            w.OpenFor(F, ins);
            host.Frames(1);
            // The caption carries the stored minimum 4 even though the sorter has no item filter.
            Assert.Equal("不过滤  品质≥4", w.filterText.text);
            // Closing before the click checks that the handler only acts while the window is open.
            // _Close still runs in finally.
            if (closeFirst) w._Close();
            try { RightClickWith(w.filterButton, keys); }
            finally { w._Close(); }
            Assert.Equal(expected, SorterMin(e));
        }

        // ---- 2. item picker footer ----

        [Fact]
        public void Picker_footer_writes_port_rules_and_sorter_minimum_and_goes_on_close()
        {
            host.NewGame();
            int sp = Place(Splitter);
            UISplitterWindow sw = Ui.splitterWindow;
            // The splitter window is opened by the splitter id held in the entity, not by the
            // entity id.
            sw.OpenFor(F, F.entityPool[sp].splitterId);
            try
            {
                // Port index 1 opens the item picker with the plugin's footer, titled for port B.
                // The switch shows its off caption because the port has no rule yet.
                sw.OnCircleFilterClick(1);
                Assert.True(UIItemPicker.isOpened);
                Assert.Equal("口B 品质分流", FooterText("Title"));
                Assert.Equal("关", FooterText(SwitchText));
                // Two Plus presses from 0 store minimum 2 with no item yet, PackSplitterRule(0,
                // 2), and flip the switch caption to on.
                Press("Plus");
                Press("Plus");
                Assert.Equal(QualityMath.PackSplitterRule(0, 2), Rule(sp, 1));
                Assert.Equal("≥2", FooterText("Min"));
                Assert.Equal("开", FooterText(SwitchText));
                // Switching off stores 0 for the port. Switching back on restores the minimum, as
                // the later pick stores Gear with minimum 2.
                Press("Switch");
                Assert.Equal(0, Rule(sp, 1));
                Press("Switch");
                // Picking writes the item into the rule with the kept minimum and closes the
                // picker, which takes the footer with it.
                Ui.itemPicker.Pick(Gear);
                Assert.Equal(QualityMath.PackSplitterRule(Gear, 2), Rule(sp, 1));
                Assert.Equal(Gear, F.cargoTraffic.splitterPool[F.entityPool[sp].splitterId].outFilter);   // vanilla callback ran too
                Assert.Null(Footer());
            }
            finally { sw._Close(); }

            int ins;
            int so = PlaceSorter(0, out ins);
            UIInserterWindow w = Ui.inserterWindow;
            w.OpenFor(F, ins);
            try
            {
                // A left-click on the filter button opens the picker with the sorter footer, which
                // has no switch.
                Click(w.filterButton);
                Assert.Equal("分拣器 品质阈值", FooterText("Title"));
                Assert.Null(Footer("Switch"));
                // Three Plus presses and one Minus from 0 leave 2. Each press is stored at once,
                // not when the picker closes.
                for (int i = 0; i < 3; i++) Press("Plus");
                Press("Minus");
                Assert.Equal(2, SorterMin(so));
                Assert.Equal("≥2", FooterText("Min"));
                // Closing the picker without a pick removes the footer but keeps the stored
                // minimum.
                UIItemPicker.Close();
                Assert.Null(Footer());
                Assert.Equal(2, SorterMin(so));
            }
            finally { w._Close(); UIItemPicker.Close(); }
        }

        /// <summary>
        /// From 0, Minus wraps to 10. From 10, Plus wraps to 0, which clears the threshold and
        /// switches the footer to its no-limit caption.
        /// </summary>
        [Theory]
        [InlineData("-", 10)]            // below 0 wraps to 10
        [InlineData("-+", 0)]            // 10 -> 0 clears
        public void Picker_sorter_steps_wrap_around(string presses, int expected)
        {
            host.NewGame();
            int ins;
            int so = PlaceSorter(0, out ins);
            Ui.inserterWindow.OpenFor(F, ins);
            try
            {
                // Opens the picker through the window's select-filter handler rather than a click
                // on the button.
                Ui.inserterWindow.OnSelectFilterClick();
                foreach (char c in presses) Press(c == '+' ? "Plus" : "Minus");
                Assert.Equal(expected, SorterMin(so));
                Assert.Equal(expected > 0 ? "≥" + expected : "不限", FooterText("Min"));
            }
            finally { UIItemPicker.Close(); Ui.inserterWindow._Close(); }
        }

        [Fact]
        public void Picker_footer_shows_the_stored_rule_and_only_for_the_clicked_port()
        {
            host.NewGame();
            int sp = Place(Splitter);
            // Port 2 gets Gear at minimum 3 before the window opens, so the footer must show the
            // stored rule rather than start empty.
            SetRule(sp, 2, Gear, 3);
            UISplitterWindow sw = Ui.splitterWindow;
            sw.OpenFor(F, F.entityPool[sp].splitterId);
            try
            {
                // Port index 2 is titled for port C and shows the rule's item name, its minimum
                // and the on caption.
                sw.OnCircleFilterClick(2);
                Assert.Equal("口C 品质分流", FooterText("Title"));
                Assert.Equal("物品: Gear", FooterText("Item"));
                Assert.Equal("≥3", FooterText("Min"));
                Assert.Equal("开", FooterText(SwitchText));
                sw.OnCircleFilterClick(2);                  // a second click closes the picker
                Assert.False(UIItemPicker.isOpened);
                Assert.Null(Footer());
                UIItemPicker.Popup(Vector2.zero, p => { });  // a picker opened from elsewhere has no footer
                Assert.True(UIItemPicker.isOpened);
                Assert.Null(Footer());
                // A pick in a picker without the footer must leave port 2's rule as it was.
                Ui.itemPicker.Pick(IronIngot);
                Assert.Equal(QualityMath.PackSplitterRule(Gear, 3), Rule(sp, 2));
            }
            finally { UIItemPicker.Close(); sw._Close(); }
        }

        // ---- 3. copy/paste of filter settings and blueprints ----

        [Fact]
        public void Copy_paste_and_blueprints_carry_filter_settings()
        {
            host.NewGame();
            int a = Place(Splitter), b = Place(Splitter), ins;
            // Port 0 holds Iron Ingot at minimum 3 and port 2 minimum 5 with no item, while ports
            // 1 and 3 stay 0. The loop below checks that all four match after the paste.
            SetRule(a, 0, IronIngot, 3);
            SetRule(a, 2, 0, 5);
            F.CopyBuildingSetting(a);
            F.PasteBuildingSetting(b);
            for (int port = 0; port < 4; port++) Assert.Equal(Rule(a, port), Rule(b, port));
            // ins is overwritten each time; only the entity ids are kept. s3 holds 7 so it can be
            // copied later without touching s1.
            int s1 = PlaceSorter(0, out ins), s2 = PlaceSorter(0, out ins), s3 = PlaceSorter(0, out ins), box = Place(Box);
            SetMin(s1, 4);
            SetMin(s3, 7);
            F.CopyBuildingSetting(s1);
            F.PasteBuildingSetting(s2);
            Assert.Equal(4, SorterMin(s2));

            // A blueprint of sorter s1 and the box, made while the clipboard holds s1's minimum 4.
            BlueprintData bp = new BlueprintData();
            Assert.True(BlueprintUtils.GenerateBlueprintData(bp, GameMain.localPlanet, null, new[] { s1, box }, 2, 0f, null, false));
            // Every building's parameters, the box's as well as the sorter's, end with this
            // nine-value block. Its fourth value is the Mk.I proto id and its last the copied
            // minimum 4.
            int[] block = { 0x51465042, 1, 2, SorterMk1, 0, 0, 0, 0, 4 };
            foreach (BlueprintBuilding bb in bp.buildings)
                Assert.Equal(block, bb.parameters.Skip(bb.parameters.Length - 9).ToArray());

            F.CopyBuildingSetting(s3);   // the clipboard now holds another minimum
            // The paste still yields 4 although the clipboard now holds 7, so the new sorter takes
            // its minimum from the block.
            Assert.Equal(4, SorterMin(PasteBlueprint(bp)));

            // the box's block was taken by no prebuild of that paste: a later hand-built Mk.I gets none
            Player player = GameMain.mainPlayer;
            // A Mk.I is placed by hand with the click tool 30 units away and finished at once.
            // BuildFinally is given -objId, the same conversion PasteBlueprint uses.
            BuildTool_Click click = player.controller.actionBuild.clickTool;
            player.SetHandItems(SorterMk1, 1, -1);
            click.buildPreviews.Clear();
            click.buildPreviews.Add(new BuildPreview { item = LDB.items.Select(SorterMk1), lpos = new Vector3(30f, 0f, 0f) });
            click.CreatePrebuilds();
            F.BuildFinally(player, -click.buildPreviews[0].objId, true, false);
            // The newest entity is the hand-built Mk.I, and it carries no minimum.
            Assert.Equal(SorterMk1, F.entityPool[F.entityCursor - 1].protoId);
            Assert.Equal(0, SorterMin(F.entityCursor - 1));
        }

        // Pastes through the blueprint tool, then each prebuild is finished as construction does;
        // returns the new sorter's entity id.
        private static int PasteBlueprint(BlueprintData bp)
        {
            Player player = GameMain.mainPlayer;
            BuildTool_BlueprintPaste tool = player.controller.actionBuild.blueprintPasteTool;
            tool.blueprint = bp;
            tool.CreatePrebuilds();
            foreach (BuildPreview p in tool.buildPreviews) F.BuildFinally(player, -p.objId, true, false);
            // Scans from the newest entity down to 1 for one whose stored id equals its slot and
            // whose proto matches the blueprint's first building. Returns 0 if none is found.
            for (int e = F.entityCursor - 1; e > 0; e--)
                if (F.entityPool[e].id == e && F.entityPool[e].protoId == bp.buildings[0].itemId) return e;
            return 0;
        }

        [Theory]
        [InlineData(true, false)]   // a copied sorter pasted on a splitter: splitter untouched
        [InlineData(false, true)]   // a copied splitter pasted on a sorter: sorter untouched
        [InlineData(false, false)]  // a copied box empties the clipboard
        public void Paste_needs_a_clipboard_of_the_same_kind(bool copySorter, bool pasteOnSorter)
        {
            host.NewGame();
            int ins;
            // target is a fresh sorter or a fresh splitter depending on pasteOnSorter. Both
            // sources hold 6, so a paste that should not happen would show as a nonzero value.
            int sorter = PlaceSorter(0, out ins), splitter = Place(Splitter), target = pasteOnSorter ? PlaceSorter(0, out ins) : Place(Splitter);
            SetMin(sorter, 6);
            SetRule(splitter, 1, Gear, 6);
            F.CopyBuildingSetting(copySorter ? sorter : splitter);
            // In the box case the splitter copy is replaced by a copy of a box, which must leave
            // nothing to paste.
            if (!copySorter && !pasteOnSorter) F.CopyBuildingSetting(Place(Box));
            F.PasteBuildingSetting(target);
            // In every case the target's threshold, or its port 1 rule, must still be 0.
            Assert.Equal(0, pasteOnSorter ? SorterMin(target) : Rule(target, 1));
        }

        [Theory]
        [InlineData(true, SorterMk2)]    // block made for a Mk.I sorter: a Mk.II sorter does not take it
        [InlineData(false, SorterMk1)]   // blueprint made without a copy: no block
        public void Blueprint_block_needs_a_copy_and_the_same_building(bool copy, int protoId)
        {
            host.NewGame();
            int ins;
            // clip is always a Mk.I holding 5. s is the building in the blueprint, of the proto
            // under test, and also holds 5.
            int clip = PlaceSorter(0, out ins), s = PlaceSorter(0, out ins, protoId), box = Place(Box);
            SetMin(clip, 5);
            SetMin(s, 5);
            F.CopyBuildingSetting(copy ? clip : box);
            BlueprintData bp = new BlueprintData();
            BlueprintUtils.GenerateBlueprintData(bp, GameMain.localPlanet, null, new[] { s }, 1, 0f, null, false);
            // With a sorter copied, the block is added even for a Mk.II, giving 2 + 9 = 11
            // parameters. With the box copied, only the 2 plain ones remain.
            Assert.Equal(copy ? 11 : 2, bp.buildings[0].parameters.Length);
            // Copying the box empties the clipboard, so a nonzero minimum after the paste could
            // only come from the blueprint.
            F.CopyBuildingSetting(box);
            // Neither a block made for another proto nor s's own minimum reaches the pasted
            // building.
            Assert.Equal(0, SorterMin(PasteBlueprint(bp)));
        }

        [Fact]
        public void Each_paste_counts_once_in_the_effective_log()
        {
            host.NewGame();
            int ins;
            int s1 = PlaceSorter(0, out ins), s2 = PlaceSorter(0, out ins);
            SetMin(s1, 3);
            F.CopyBuildingSetting(s1);
            int mark = host.LogMark;
            // Two hundred pastes straight through the clipboard must produce exactly one
            // effective= line.
            for (int i = 0; i < 200; i++) BuildingParameters.clipboard.PasteToFactoryObject(s2, F);
            Assert.Single(host.LogSince(mark).Split('\n'), l => l.Contains("[QSystem][filtercopy] effective="));
        }

        // ---- 4. item quality badges ----

        private static Text[] GridBadges(UIStorageGrid g)
        {
            // Includes inactive Text objects so hidden badges are still found.
            return g.rectTrans.GetComponentsInChildren<Text>(true).Where(t => t.name == "QSystemQualityBadge").ToArray();
        }

        private static Text HandBadge()
        {
            return Ui.handTip.icon.GetComponentsInChildren<Text>(true).FirstOrDefault(t => t.name == "QSystemQualityHandBadge");
        }

        private static StorageComponent OpenBox(int box)
        {
            // Opens the box's window and returns the storage the window shows, so items added
            // later change what it displays.
            Ui.storageWindow.OpenFor(F, F.entityPool[box].storageId);
            return F.factoryStorage.storagePool[F.entityPool[box].storageId];
        }

        [Fact]
        public void Badges_show_cell_and_hand_points_and_hide_when_switched_off()
        {
            host.NewGame();
            int remain;
            StorageComponent box = OpenBox(Place(Box));
            // 10 Iron Ingot carry 30 points, 30 / 10 = 3 per item. The 5 Gear carry 0 and get no
            // badge.
            box.AddItem(IronIngot, 10, 30, out remain);
            box.AddItem(Gear, 5, 0, out remain);
            Player player = GameMain.mainPlayer;
            // Twenty Gear with 100 points in the package, with Gear then put in hand, give the
            // hand badge 100 / 20 = 5.
            player.package.AddItem(Gear, 20, 100, out remain);
            player.SetHandItems(Gear, 0, 0);
            try
            {
                host.Frames(1);
                Text[] badges = GridBadges(Ui.storageWindow.storageUI);
                // There is one badge per storage cell, hidden or shown.
                Assert.Equal(30, badges.Length);
                Assert.True(badges[0].gameObject.activeSelf);
                Assert.Equal("3", badges[0].text);
                Assert.False(badges[1].gameObject.activeSelf);
                box.AddItem(IronIngot, 10, 70, out remain);         // content change: 20 items, 100 points
                // The badge updates without waiting for a frame.
                Assert.Equal("5", badges[0].text);
                Assert.True(HandBadge().gameObject.activeSelf);
                Assert.Equal("5", HandBadge().text);

                int mark = host.LogMark;
                // Switching the option off hides both badges at once and logs the change.
                QualityConfig.ItemQualityBadges.Value = false;
                Assert.False(badges[0].gameObject.activeSelf);
                Assert.False(HandBadge().gameObject.activeSelf);
                Assert.Contains("[QSystem][badges] disabled at runtime", host.LogSince(mark));
                // A storage change plus a frame must not bring the badges back while the option is
                // off.
                box.NotifyStorageChange();
                host.Frames(1);
                Assert.False(badges[0].gameObject.activeSelf || HandBadge().gameObject.activeSelf);
                // Turned back on, both badges show again after the next refresh.
                QualityConfig.ItemQualityBadges.Value = true;
                box.NotifyStorageChange();
                host.Frames(1);
                Assert.True(badges[0].gameObject.activeSelf && HandBadge().gameObject.activeSelf);
            }
            finally
            {
                // Restores the option, empties the hand and closes the window so later tests start
                // from the usual state.
                QualityConfig.ItemQualityBadges.Value = true;
                player.SetHandItems(0, 0, -1);
                Ui.storageWindow._Close();
            }
        }

        /// <summary>
        /// Each box holds count items carrying inc points, so 30 over 10 gives 3. Dot shows only
        /// the mark and both shows the mark with the number. A minimum of 4 hides 3, and 9 over 10
        /// is under one point and stays hidden. 500 over 10 is 50, shown as 10.
        /// </summary>
        [Theory]
        [InlineData("dot", 1, 30, 10, "●")]
        [InlineData("both", 1, 30, 10, "●3")]
        [InlineData("number", 4, 30, 10, null)]    // below itemQualityBadgeMinPoints
        [InlineData("number", 1, 9, 10, null)]     // under one point per item
        [InlineData("both", 1, 500, 10, "●10")]    // capped at 10
        public void Badge_text_follows_style_and_minimum(string style, int minPoints, int inc, int count, string expected)
        {
            host.NewGame();
            int remain;
            int e = Place(Box);
            // Items are added before the window opens, so the badge is drawn as the grid opens.
            F.factoryStorage.storagePool[F.entityPool[e].storageId].AddItem(IronIngot, count, inc, out remain);
            QualityConfig.ItemQualityBadgeStyle.Value = style;
            QualityConfig.ItemQualityBadgeMinPoints.Value = minPoints;
            try
            {
                OpenBox(e);
                Text badge = GridBadges(Ui.storageWindow.storageUI)[0];
                Assert.Equal(expected != null, badge.gameObject.activeSelf);
                if (expected != null) Assert.Equal(expected, badge.text);
            }
            finally
            {
                QualityConfig.ItemQualityBadgeStyle.Value = "number";
                QualityConfig.ItemQualityBadgeMinPoints.Value = 1;
                Ui.storageWindow._Close();
            }
        }

        // ---- 5. golden halo ----

        private static Transform[] ActiveHalos()
        {
            // All halos sit under one named root, and only active children count as shown.
            Transform root = GameObject.Find("DSPQualitySystem.HaloRoot").transform;
            return Enumerable.Range(0, root.childCount).Select(root.GetChild).Where(t => t.gameObject.activeSelf).ToArray();
        }

        // The camera 40 units south of the planet's top, looking north at the buildings.
        private static Camera MakeCamera()
        {
            // The camera sits at height 210, 40 units south of the origin, and points at height
            // 203 over it, so boxes placed at height 200 to its north are in view.
            Vector3 pos = new Vector3(0f, 210f, -40f);
            return GameCamera.Create(pos, Quaternion.LookRotation(new Vector3(0f, 203f, 0f) - pos));
        }

        private static void DropCamera(Camera cam)
        {
            UnityEngine.Object.Destroy(cam.gameObject);
            GameCamera.main = null;
        }

        /// <summary>
        /// Puts a box at (x, 200, z) and sets its building quality, 10 unless given.
        /// </summary>
        private static void TenPoint(float x, float z, byte level = 10)
        {
            QualityData.SetBuildingInc(Pid, Place(Box, x, z), level);
        }

        [Fact]
        public void Halo_marks_near_ten_point_buildings_on_screen_nearest_first()
        {
            host.NewGame();
            Camera cam = MakeCamera();
            try
            {
                // Three ten-point boxes are placed out of order, so the sorted result below shows
                // the order comes from distance, not placement.
                TenPoint(0f, 20f);
                TenPoint(0f, 0f);
                TenPoint(0f, 10f);
                TenPoint(0f, 5f, 9);       // nine points
                TenPoint(0f, 150f);        // too far
                TenPoint(0f, -60f);        // behind the camera
                TenPoint(60f, 0f);         // off screen to the right
                host.Frames(2);
                Transform[] halos = ActiveHalos();
                Assert.Equal(3, halos.Length);
                // With the camera at z = -40, boxes at z 0, 10 and 20 lie 40, 50 and 60 units away
                // along z, so nearest first gives 0, 10, 20.
                Assert.Equal(new[] { 0f, 10f, 20f }, halos.Select(h => (float)Math.Round(h.position.z)).ToArray());

                // Style none hides every halo within a frame, and auto brings the three back.
                QualityConfig.TenPointMarkerStyle.Value = "none";
                host.Frames(1);
                Assert.Empty(ActiveHalos());
                QualityConfig.TenPointMarkerStyle.Value = "auto";
                host.Frames(1);
                Assert.Equal(3, ActiveHalos().Length);
            }
            finally
            {
                QualityConfig.TenPointMarkerStyle.Value = "auto";
                DropCamera(cam);
            }
        }

        [Fact]
        public void Halo_count_stops_at_the_built_in_maximum()
        {
            host.NewGame();
            Camera cam = MakeCamera();
            try
            {
                // Seventy ten-point boxes on a 10 by 7 grid two units apart, x from -9 to 9 and z
                // from 0 to 12, all close and in view. The shown count must equal
                // TenPointHaloMaxValue.
                for (int i = 0; i < 70; i++) TenPoint((i % 10) * 2f - 9f, (i / 10) * 2f);
                host.Frames(1);
                Assert.Equal(QualityConfig.TenPointHaloMaxValue, ActiveHalos().Length);
            }
            finally { DropCamera(cam); }
        }

        /// <summary>
        /// Pulse on with spin 1 must change both the tint alpha and the rotation between two
        /// frames. Pulse off with spin 0 must change neither.
        /// </summary>
        [Theory]
        [InlineData(true, 1f, true, true)]
        [InlineData(false, 0f, false, false)]
        public void Halo_pulse_and_spin_change_alpha_and_rotation(bool pulse, float spin, bool alphaMoves, bool turns)
        {
            host.NewGame();
            Camera cam = MakeCamera();
            QualityConfig.TenPointHaloPulse.Value = pulse;
            QualityConfig.TenPointHaloSpin.Value = spin;
            try
            {
                TenPoint(0f, 0f);
                host.Frames(1);
                Transform halo = ActiveHalos().Single();
                // The shared material is held so its alpha can be read again after the next frame.
                Material m = halo.GetComponent<MeshRenderer>().sharedMaterial;
                float a1 = m.GetColor("_TintColor").a;
                Quaternion r1 = halo.rotation;
                host.Frames(1);
                Assert.Equal(alphaMoves, m.GetColor("_TintColor").a != a1);
                Quaternion r2 = halo.rotation;
                // Rotations are compared by the summed absolute difference of their four
                // components against 1e-4, so float noise does not count as turning.
                Assert.Equal(turns, Math.Abs(r1.x - r2.x) + Math.Abs(r1.y - r2.y) + Math.Abs(r1.z - r2.z) + Math.Abs(r1.w - r2.w) > 1e-4f);
            }
            finally
            {
                // Restores pulse on and spin 1 for later tests.
                QualityConfig.TenPointHaloPulse.Value = true;
                QualityConfig.TenPointHaloSpin.Value = 1f;
                DropCamera(cam);
            }
        }
    }
}
