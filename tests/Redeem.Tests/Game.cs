using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Redeem.Tests
{
    // O jogo, carregado uma vez pelo host para todos os testes: o estado do plug-in é estático.
    internal static class Game
    {
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "redeem-tests-" + Guid.NewGuid().ToString("N"));

        internal static readonly BaseUnityPlugin Plugin;

        static Game()
        {
            Host.Program.LoadGame(Path.Combine(Root, "config"));
            Plugin = Chainloader.PluginInfos["caldebex.Redeem"].Instance;
        }

        internal static string CfgPath => Plugin.Config.ConfigFilePath;

        // Uma sessão nova com uma pasta de config só dela; devolve a sua pasta Redeem_data.
        internal static string OpenWorld(bool isServer = true, bool openServer = true)
        {
            Paths.ConfigPath = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Host.Program.OpenWorld(isServer, openServer);
            return Path.Combine(Paths.ConfigPath, "Redeem_data");
        }

        // Avança o tempo do jogo, em quadros de 0,25 s.
        internal static void Advance(double seconds)
        {
            for (double t = 0; t < seconds; t += 0.25)
                MainLoop.Step(0.25f);
        }

        // Roda o laço principal em tempo real até a condição valer ou o prazo acabar.
        internal static bool RunUntil(Func<bool> done, double seconds)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed.TotalSeconds < seconds)
            {
                Thread.Sleep(50);
                MainLoop.Step(0.05f);
            }
            return done();
        }
    }
}
