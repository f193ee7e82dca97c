/*
 * Checks the log the host collected at startup. Harmony patching must have succeeded, and every
 * listed feature tag must have logged armed and never NOT ARMED. A few tags must log their own
 * expected state, and the startup report must appear exactly once. No line may contain failure or
 * exception text.
 */
using System;
using System.Linq;
using Xunit;

namespace DSPQualitySystem.Tests
{
    [Collection("host")]
    public class StartTests
    {
        private readonly HostFixture host;
        public StartTests(HostFixture host) { this.host = host; }

        /// <summary>
        /// Tags whose startup line must say armed. The build, storage and spraycount tags are left
        /// out because their expected lines differ; they are checked separately below.
        /// </summary>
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
            // In this host, storage and spraycount are expected to stay unarmed rather than fail.
            Assert.Contains(lines, l => l.Contains("[QSystem][storage] NOT ARMED"));
            Assert.Contains(lines, l => l.Contains("[QSystem][spraycount] NOT ARMED"));
            Assert.Single(lines, l => l.Contains("[QSystem] === startup report complete ==="));
            Assert.Contains(lines, l => l.Contains("[QSystem][audit] items="));
            Assert.DoesNotContain(lines, l => l.Contains(" failed") || l.Contains("Exception"));
        }
    }
}
