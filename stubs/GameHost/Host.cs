// Stand-in for the game's executable started with BepInEx: sets BepInEx's paths under the working
// folder, loads every plugin DLL of its own folder with the Chainloader, loads the item table and the
// game UI, starts a new game or loads a save, runs frames, saves if asked, and exits.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace GameHost
{
    public static class Host
    {
        public static List<BaseUnityPlugin> Plugins { get; private set; }

        /// <summary>BepInEx paths and saves under root; plugins from pluginFolder; then LDB and the UI.</summary>
        public static void Start(string root, string pluginFolder)
        {
            Paths.SetRoot(root);
            GameSave.saveFolder = Path.Combine(root, "saves");
            Plugins = Chainloader.LoadPlugins(pluginFolder);
            LDB.Load();
            UIRoot.Create();
        }

        public static bool NewGame(int galaxySeed)
        {
            return new GameData().NewGame(new GameDesc { galaxySeed = galaxySeed });
        }

        /// <summary>One frame: the behaviours' Update, then one game tick.</summary>
        public static void Frame()
        {
            HostLoop.Frame();
            if (GameMain.data != null) GameMain.data.GameTick(GameMain.gameTick + 1);
        }

        public static int Main(string[] args)
        {
            int frames = 60;
            string load = null, save = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--frames") frames = int.Parse(args[i + 1]);
                else if (args[i] == "--load") load = args[i + 1];
                else if (args[i] == "--save") save = args[i + 1];
                else { Console.Error.WriteLine("usage: GameHost.exe [--frames N] [--load NAME] [--save NAME]"); return 2; }
            }
            Start(Directory.GetCurrentDirectory(), AppDomain.CurrentDomain.BaseDirectory);
            bool started = load != null ? GameSave.LoadCurrentGame(load) : NewGame(1);
            if (!started) { Console.Error.WriteLine("[Host] could not start the game" + (load != null ? " from save " + load : "")); return 1; }
            for (int i = 0; i < frames; i++) Frame();
            if (save != null && !GameSave.SaveCurrentGame(save)) { Console.Error.WriteLine("[Host] save failed: " + save); return 1; }
            Console.WriteLine("[Host] ran " + frames + " frames" + (save != null ? ", saved " + save : ""));
            return 0;
        }
    }
}
