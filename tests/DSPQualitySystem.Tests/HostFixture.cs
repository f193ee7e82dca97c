using System;
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DSPQualitySystem.Tests
{
    /// <summary>
    /// Boots the plugin once per test run the way the start command does: the host loads every plugin
    /// DLL of the test folder with the Chainloader (so Harmony's patches are process-wide), loads the
    /// item table and the UI, and starts a new game. Console output (the BepInEx log) is kept in Log.
    /// </summary>
    public sealed class HostFixture
    {
        private static readonly StringBuilder Captured = new StringBuilder();
        public readonly string Root;

        public HostFixture()
        {
            Console.SetOut(new Tee(Console.Out, Captured));
            Root = Path.Combine(Path.GetTempPath(), "dspqs-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            GameHost.Host.Start(Root, AppDomain.CurrentDomain.BaseDirectory);
            NewGame();
            Frames(60);
        }

        public string Log { get { lock (Captured) return Captured.ToString(); } }

        /// <summary>Log written since a mark taken with LogMark.</summary>
        public int LogMark { get { lock (Captured) return Captured.Length; } }
        public string LogSince(int mark) { lock (Captured) return Captured.ToString(mark, Captured.Length - mark); }

        public void NewGame() { Assert.True(GameHost.Host.NewGame(1)); }

        public void Frames(int n) { for (int i = 0; i < n; i++) GameHost.Host.Frame(); }

        private sealed class Tee : TextWriter
        {
            private readonly TextWriter inner;
            private readonly StringBuilder copy;
            public Tee(TextWriter inner, StringBuilder copy) { this.inner = inner; this.copy = copy; }
            public override Encoding Encoding { get { return inner.Encoding; } }
            public override void Write(char value) { lock (copy) copy.Append(value); }
            public override void Write(string value) { lock (copy) copy.Append(value); }
            public override void WriteLine(string value) { lock (copy) copy.Append(value).Append('\n'); }
        }
    }

    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture> { }
}
