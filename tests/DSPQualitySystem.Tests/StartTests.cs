using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace DSPQualitySystem.Tests
{
    [Collection("host")]
    public class StartTests
    {
        private readonly HostFixture host;
        public StartTests(HostFixture host) { this.host = host; }

        private static readonly string[] ArmedTags =
        {
            "speed", "charge", "dismantle", "isolation", "consume", "deferred", "construction", "lab", "turret",
            "powergen", "powerrange", "launcher", "sprayer", "splitterfilter", "filterpicker", "sorterfilter",
            "filtercopy", "badges", "recycler", "orbitalring", "halo",
        };

        [Fact]
        public void Boot_through_the_host_arms_every_feature_and_reports_once()
        {
            string[] lines = host.Log.Split('\n');
            Assert.Contains(lines, l => l.Contains("[QSystem] Harmony PatchAll OK"));
            foreach (string tag in ArmedTags)
            {
                string prefix = "[QSystem][" + tag + "] ";
                Assert.True(lines.Any(l => l.Contains(prefix) && l.Contains("armed")), tag + " never logged armed");
                Assert.False(lines.Any(l => l.Contains(prefix) && l.Contains("NOT ARMED")), tag + " logged NOT ARMED");
            }
            Assert.Contains(lines, l => l.Contains("[QSystem][build] patch registered"));
            Assert.Contains(lines, l => l.Contains("[QSystem][storage] NOT ARMED"));
            Assert.Contains(lines, l => l.Contains("[QSystem][spraycount] NOT ARMED"));
            Assert.Single(lines, l => l.Contains("[QSystem] === startup report complete ==="));
            Assert.Contains(lines, l => l.Contains("[QSystem][audit] items="));
            Assert.DoesNotContain(lines, l => l.Contains(" failed") || l.Contains("Exception"));
        }

        [Fact]
        public void Start_command_without_the_ring_mod_leaves_its_compat_unarmed()
        {
            string config = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
            string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "../../../../../stubs/GameHost/bin", config, "net48/GameHost.exe"));
            string work = Path.Combine(host.Root, "start-command");
            Directory.CreateDirectory(work);
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" --frames 40")
            {
                WorkingDirectory = work, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            using (var p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                Assert.Contains("[QSystem][orbitalring] NOT ARMED", output);
                Assert.Contains("[QSystem] === startup report complete ===", output);
                Assert.True(File.Exists(Path.Combine(work, "BepInEx/config/dsp.qualitysystem.cfg")));
            }
        }
    }
}
