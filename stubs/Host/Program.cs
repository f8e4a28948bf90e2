// Host: stand-in for the Valheim game process (not rebuilt). It loads the plug-in through the
// chainloader stand-in, hosts a world (server, open to others) with a local player "Host",
// then runs the console commands read from standard input, stepping the main loop meanwhile.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        public static void Main()
        {
            LoadGame(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"));
            OpenWorld(isServer: true, openServer: true);

            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            // Depois do fim da entrada, o mundo segue alguns segundos para os polls pendentes.
            var clock = Stopwatch.StartNew();
            double last = 0, quitAt = double.MaxValue;
            while (clock.Elapsed.TotalSeconds < quitAt)
            {
                if (lines.TryTake(out string command, 50))
                {
                    Console.WriteLine("> " + command);
                    Terminal.TryRunCommand(command);
                }
                else if (lines.IsCompleted && quitAt == double.MaxValue)
                    quitAt = clock.Elapsed.TotalSeconds + 2.5;

                double now = clock.Elapsed.TotalSeconds;
                MainLoop.Step((float)(now - last));
                last = now;
            }
        }

        // O jogo ao iniciar: a pasta de config, os plug-ins, o banco de itens, o HUD e o console.
        public static void LoadGame(string configPath)
        {
            Paths.ConfigPath = configPath;
            Directory.CreateDirectory(configPath);
            Chainloader.LoadPlugins(Assembly.Load("Redeem"));

            ObjectDB db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
            foreach ((string name, int maxStack, int maxQuality) in new[] { ("Coins", 999, 1), ("Wood", 50, 1), ("Stone", 50, 1), ("Bronze", 30, 1), ("SwordIron", 1, 4) })
            {
                var prefab = new GameObject(name);
                prefab.AddComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_maxStackSize = maxStack, m_maxQuality = maxQuality };
                db.m_items.Add(prefab);
            }

            new GameObject("MessageHud").AddComponent<MessageHud>();
            Terminal.InitTerminal();
        }

        // Uma sessão nova: a ZNet (que abre a ZRoutedRpc) e o jogador local "Host".
        public static void OpenWorld(bool isServer, bool openServer)
        {
            ZNet.m_isServer = isServer;
            ZNet.m_openServer = openServer;
            new GameObject("ZNet").AddComponent<ZNet>();
            Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
            Player.m_localPlayer.m_playerName = "Host";
        }
    }
}
