/*
 * Defines the sixteen player-facing settings and the text helpers that read and rewrite the
 * plugin's BepInEx-style cfg file. ParseKeyValues turns raw file text into key/value pairs.
 * IsPlayerKeySet and CountLegacyKeys check keys against PlayerEntries without regard to case.
 * BuildCfgText writes a fresh file with the entries in PlayerEntries order, keeping supplied
 * values and falling back to defaults. Find and DescriptionOf look entries up by exact key.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DSPQualitySystem
{
    /// <summary>Defaults + rebuild helpers for dsp.qualitysystem.cfg. No BepInEx references (testable offline).</summary>
    public static class QualityConfigText
    {
        public const string PluginName = "DSP Quality System";
        public const string PluginGuid = "dsp.qualitysystem";
        public const string SectionName = "quality";

        /// <summary>
        /// One setting's definition, written verbatim by BuildCfgText: TypeName and DefaultText go
        /// into the "#" lines, and DefaultText is also the value used when none is supplied.
        /// </summary>
        public sealed class CfgEntry
        {
            public readonly string Key;
            public readonly string TypeName;
            public readonly string DefaultText;
            public readonly string Description;
            public CfgEntry(string key, string typeName, string defaultText, string description)
            {
                Key = key; TypeName = typeName; DefaultText = defaultText; Description = description;
            }
        }

        // --- v0.15.0: player-facing keys only (16) ---
        public static readonly CfgEntry[] PlayerEntries = new[]
        {
            new CfgEntry("isolateBuildingStacks", "Boolean", "true", "【DSP 品质系统 v0.15.0】本文件只开放 16 个玩家开关，其余平衡参数已内置；调试探针需环境变量 DSPQS_DEV=1。｜隔离-背包建筑分格：true = 玩家背包里的同类建筑按每件品质点数分格存放（0 点与 10 点不会合并成一格）；false = 原版合并行为。非建筑物品始终按原版合并。"),
            new CfgEntry("isolateStorageContainers", "Boolean", "true", "隔离-储物容器分格：true = 在 isolateBuildingStacks=true 的前提下，储物仓、战场分析基站等通用储物容器里的建筑物品也按每件品质点数分格存放；false = 只隔离玩家背包。机甲燃料/弹药/炸弹/战斗机格、过滤容器、物流塔内部、储液罐永远不隔离。代价：同一物品可能占更多格位。"),
            new CfgEntry("speedBonus", "Boolean", "true", "品质加成-制造与采集速度：true = 建筑品质点数提高制造台/采矿机的工作速度（内置分段曲线，10 点 = 2.00×）；false = 原版速度。"),
            new CfgEntry("chargeBonus", "Boolean", "true", "品质加成-物流塔充电上限：true = 建筑品质点数提高物流塔每 tick 可充入的电量上限（内置分段曲线，10 点 = 2.00×，总电量上限不变、单位时间取电上升）；false = 原版充电速度。"),
            new CfgEntry("labSpeedBonus", "Boolean", "true", "品质加成-研究站研究速度：true = 建筑品质点数提高研究站的研究吞吐（内置分段曲线，10 点 = 2.00×）；false = 原版研究速度。"),
            new CfgEntry("turretFireRateBonus", "Boolean", "true", "品质加成-防御塔射速：true = 建筑品质点数提高防御塔开火速度（高斯/激光/加农/等离子/导弹/近程等离子，内置分段曲线，10 点 = 2.00×）；false = 原版射速。伤害、射程、弹药消耗不变。"),
            new CfgEntry("powerGenBonus", "Boolean", "true", "品质加成-发电机功率：true = 建筑品质点数提高发电机每 tick 发电功率（风力/光伏/地热/火力/射线接收站，内置分段曲线，10 点 = 2.00×）；false = 原版功率。火力发电机按比例多烧燃料、射线接收站按比例多产。"),
            new CfgEntry("launcherSpeedBonus", "Boolean", "true", "品质加成-弹射器与发射井：true = 建筑品质点数提高电磁轨道弹射器和垂直发射井的发射速度（内置分段曲线，10 点 = 2.00×）；false = 原版发射速度。"),
            new CfgEntry("sprayerIncBonus", "Boolean", "true", "品质加成-喷涂机额外品质点：true = 喷涂机按自身建筑品质点数，在喷到的物品上额外 +1 品质点（同一曲线当概率：0 点 0%、5 点 15%、10 点 100%，已达 10 点上限不加）；false = 原版喷涂结果。"),
            new CfgEntry("itemQualityBadges", "Boolean", "true", "可视化-物品品质角标：true = 在物品图标角上显示每件品质点数（0–10，按 总点数/堆叠数 向下取整），覆盖玩家背包、打开的储物仓面板、手持物品提示；纯显示、不写存档；false = 不注册补丁、不创建任何角标（原版等价）。"),
            new CfgEntry("itemQualityBadgeStyle", "String", "number", "可视化-角标样式：number = 只显示数字（1–10）；dot = 只显示一个按档位着色的圆点；both = 圆点 + 数字。无法识别时按 number 处理。"),
            new CfgEntry("itemQualityBadgeMinPoints", "Int32", "1", "可视化-角标显示阈值：每件品质点数达到该值才显示角标（自动夹到 1–10）。默认 1 = 有品质点就显示；设 10 = 只标出满品物品。"),
            new CfgEntry("tenPointMarkerStyle", "String", "auto", "可视化-满品建筑标记样式：auto = 画金色光环（默认）；halo = 只画金色光环；none = 不画任何标记。屏幕描边功能已删除，旧值 outline/both 及无法识别的值都会按 auto（画光环）处理。"),
            new CfgEntry("tenPointHaloSize", "Single", "0.3", "可视化-光环大小倍率：光环半径 = clamp(max(占地X,占地Z) × 0.42, 1.0, 3.2) × 本值，使用时夹到 0.3–3.0。默认 0.3（比首版 1.0 小 70%，不会比建筑本身还大）；想要更醒目可调到 1.0 左右。"),
            new CfgEntry("tenPointHaloPulse", "Boolean", "true", "可视化-光环呼吸：true = 光环做 alpha 呼吸（约 2 秒一轮，0.6–1.0）；false = 恒定亮度 0.85，长时间看不刺眼。"),
            new CfgEntry("tenPointHaloSpin", "Single", "1", "可视化-光环自转速度：倍率制，1 = 基础约 20°/秒，0 = 不自转，2 = 两倍；使用时夹到 0–5。"),
        };

        /// <summary>
        /// This must stay below PlayerEntries, because static fields initialize in textual order;
        /// if it came first, BuildKeyList would read a null array and type initialization would
        /// fail.
        /// </summary>
        public static readonly string[] PlayerKeys = BuildKeyList();

        static string[] BuildKeyList()
        {
            var keys = new string[PlayerEntries.Length];
            for (int i = 0; i < PlayerEntries.Length; i++) keys[i] = PlayerEntries[i].Key;
            return keys;
        }

        /// <summary>Trimmed comment attached under a key (single line). Empty if unknown.</summary>
        public static string DescriptionOf(string key)
        {
            // A null, empty or unknown key yields an empty string rather than null, so callers can
            // append the result directly.
            var e = Find(key);
            return e != null ? e.Description : string.Empty;
        }

        /// <summary>Player key definition, or null for unknown keys (ignored at runtime).</summary>
        public static CfgEntry Find(string key)
        {
            // Matching here is ordinal and case-sensitive, so "SpeedBonus" returns null even
            // though FindIgnoreCase, used by the key-set checks, would accept it.
            if (string.IsNullOrEmpty(key)) return null;
            for (int i = 0; i < PlayerEntries.Length; i++)
                if (string.Equals(PlayerEntries[i].Key, key, StringComparison.Ordinal)) return PlayerEntries[i];
            return null;
        }

        /// <summary>Parse key = value pairs only (ignores comments and BepInEx headers). First occurrence wins for duplicate keys.</summary>
        public static Dictionary<string, string> ParseKeyValues(string text)
        {
            // Keys are case-insensitive, so "speedBonus" and "SPEEDBONUS" fall into one entry, and
            // the first line seen keeps its value.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(text)) return dict;
            // CRLF is replaced first and then any lone CR, so Windows, Unix and old Mac line
            // endings all split into the same lines.
            string normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
            string[] lines = normalized.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0) continue;
                // Lines starting with '#' or ';' are comments, and '[' lines are section headers
                // such as "[quality]", so none of them yield pairs.
                if (line[0] == '#' || line[0] == ';' || line[0] == '[') continue;
                int eq = line.IndexOf('=');
                // This skips lines with no '=' (index -1) and lines starting with '=' (index 0),
                // which have no key.
                if (eq <= 0) continue;
                string k = line.Substring(0, eq).Trim();
                if (k.Length == 0) continue;
                if (!IsIdentifier(k)) continue;
                // Everything after the first '=' is kept, trimmed, including any trailing text:
                // "speedBonus = false # x" stores "false # x", and "a = b = c" stores "b = c".
                string v = line.Substring(eq + 1).Trim();
                if (!dict.ContainsKey(k)) dict.Add(k, v);
            }
            return dict;
        }

        /// <summary>
        /// A key passes if every character is an ASCII letter, an underscore, or a digit that is
        /// not first. "labSpeedBonus" and "_x1" pass, while "2x", "my key" and "a-b" fail. Empty
        /// input returns true, but the caller already skips it.
        /// </summary>
        static bool IsIdentifier(string key)
        {
            for (int i = 0; i < key.Length; i++)
            {
                char c = key[i];
                bool letter = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
                bool digit = i > 0 && (c >= '0' && c <= '9');
                bool underscore = c == '_';
                if (!letter && !digit && !underscore) return false;
            }
            return true;
        }

        /// <summary>True when the config has exactly the 16 player keys (each present once). Order does not matter.</summary>
        public static bool IsPlayerKeySet(IEnumerable<string> keys)
        {
            // The method returns false on a null sequence or on the first key that matches no
            // entry, even by case. Otherwise it returns true only when the number of keys seen
            // equals the entry count.
            if (keys == null) return false;
            int count = 0;
            foreach (var key in keys)
            {
                count++;
                if (FindIgnoreCase(key) == null) return false;
            }
            return count == PlayerEntries.Length;
        }

        static CfgEntry FindIgnoreCase(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            for (int i = 0; i < PlayerEntries.Length; i++)
                if (string.Equals(PlayerEntries[i].Key, key, StringComparison.OrdinalIgnoreCase)) return PlayerEntries[i];
            return null;
        }

        /// <summary>Number of keys that are not part of the 16 player keys (legacy from older versions).</summary>
        public static int CountLegacyKeys(IEnumerable<string> keys)
        {
            int n = 0;
            // A null sequence counts as zero. Each key with no case-insensitive match adds one,
            // and null or empty keys count too because FindIgnoreCase returns null for them.
            if (keys == null) return 0;
            foreach (var key in keys)
                if (FindIgnoreCase(key) == null) n++;
            return n;
        }

        /// <summary>Rebuild dsp.qualitysystem.cfg: BepInEx header, [quality] section, then 16 player keys (in order).
        /// Existing values win when the key exists in the current file; anything else is dropped.</summary>
        public static string BuildCfgText(string version, IList<KeyValuePair<string, string>> values)
        {
            // Unlike ParseKeyValues, later pairs overwrite earlier ones here, so with two
            // "speedBonus" pairs the last value wins. Pairs with a null or empty key are ignored.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (values != null)
            {
                for (int i = 0; i < values.Count; i++)
                {
                    var kv = values[i];
                    if (string.IsNullOrEmpty(kv.Key)) continue;
                    // A null value is stored as an empty string, so such a key is written as "key
                    // = " with nothing after it, not as its default.
                    map[kv.Key] = kv.Value ?? string.Empty;
                }
            }

            var sb = new StringBuilder(4096);
            // Every line ends in CRLF. A null or empty version is written as "0.0.0", so the
            // header line is always complete.
            sb.Append("## Settings file was created by plugin ").Append(PluginName).Append(" v").Append(string.IsNullOrEmpty(version) ? "0.0.0" : version).Append("\r\n");
            sb.Append("## Plugin GUID: ").Append(PluginGuid).Append("\r\n");
            sb.Append("\r\n");
            sb.Append('[').Append(SectionName).Append(']').Append("\r\n");
            sb.Append("\r\n");
            // Output follows PlayerEntries order, and supplied keys outside it are dropped. Each
            // entry becomes a "##" description line, two "#" lines, the "key = value" line and a
            // blank line. Since ParseKeyValues skips '#' and '[' lines, reading this text back
            // recovers just the sixteen pairs.
            for (int i = 0; i < PlayerEntries.Length; i++)
            {
                var e = PlayerEntries[i];
                string v;
                // The lookup is case-insensitive, so a supplied "SPEEDBONUS" still fills
                // speedBonus. The key is then written in its canonical casing from the entry.
                if (!map.TryGetValue(e.Key, out v) || v == null) v = e.DefaultText;
                sb.Append("## ").Append(e.Description).Append("\r\n");
                sb.Append("# Setting type: ").Append(e.TypeName).Append("\r\n");
                sb.Append("# Default value: ").Append(e.DefaultText).Append("\r\n");
                sb.Append(e.Key).Append(" = ").Append(v).Append("\r\n");
                sb.Append("\r\n");
            }
            return sb.ToString();
        }
    }
}
