// Stand-in for BepInEx's Paths (namespace BepInEx). Plain working replacement written from src/'s use; not BepInEx's code.
// SetRoot is the stand-in's host API: the host picks the game root, the BepInEx folders hang under it.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }

        static Paths() { SetRoot(Directory.GetCurrentDirectory()); }

        public static void SetRoot(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
        }
    }
}
