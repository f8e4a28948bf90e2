using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
        /// <summary>
        /// A fresh folder for each run keeps data left by earlier runs out of these tests.
        /// </summary>
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "redeem-tests-" + Guid.NewGuid().ToString("N"));

        internal static readonly BaseUnityPlugin Plugin;

        static Game()
        {
            Host.Program.LoadGame(Path.Combine(Root, "config"));
            // The key is the plug-in GUID, which also names the cfg file checked in LoadTests.
            Plugin = Chainloader.PluginInfos["caldebex.Redeem"].Instance;
        }

        internal static string CfgPath => Plugin.Config.ConfigFilePath;

        // Uma sessão nova com uma pasta de config só dela, passado o primeiro poll; devolve a sua pasta Redeem_data.
        internal static string OpenWorld(bool isServer = true, bool openServer = true)
        {
            // A new config path before the world opens gives each test its own Redeem_data, so
            // tests don't share codes or claims.
            Paths.ConfigPath = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Host.Program.OpenWorld(isServer, openServer);
            Advance(2);
            return Path.Combine(Paths.ConfigPath, "Redeem_data");
        }

        // Um peer remoto conectado a este servidor.
        internal static long Connect(string name)
        {
            // The uid runs from 1 up, never 0.
            var peer = new ZNetPeer { m_uid = Random.Shared.NextInt64(1, long.MaxValue), m_playerName = name };
            ZNet.instance.m_peers.Add(peer);
            return peer.m_uid;
        }

        // Entrega pela rede a chamada de um peer e devolve o que o servidor mandou de volta a ele:
        // o token da resposta com os seus argumentos, ou o nome do RPC.
        internal static string Call(long peer, string method, string code)
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Only messages sent after this point count, and Single throws if the peer got none or
            // more than one.
            int before = rpc.m_sent.Count;
            rpc.Deliver(peer, method, code);
            var (_, sent, parameters) = rpc.m_sent.Skip(before).Single(s => s.Target == peer);
            if (sent != "VD_RedeemResult")
                return sent;
            ZPackage result = parameters.ReadPackage();
            // The leading bool is skipped. For example, token $redeem_claim_delivered with one
            // argument "starter" gives "$redeem_claim_delivered starter".
            result.ReadBool();
            string answer = result.ReadString();
            for (int i = result.ReadInt(); i > 0; i--)
                answer += " " + result.ReadString();
            return answer;
        }

        internal static string Ask(long peer, string code) => Call(peer, "VD_RedeemRequest", code);

        internal static string Ack(long peer, string code) => Call(peer, "VD_AckDelivery", code);

        // O que o jogo mostrou no console enquanto a ação rodava.
        internal static string Shown(Action action)
        {
            TextWriter console = Console.Out;
            var shown = new StringWriter();
            // The finally restores the console even if the action throws, so later output is not
            // swallowed.
            Console.SetOut(shown);
            try { action(); }
            finally { Console.SetOut(console); }
            return shown.ToString();
        }

        // Avança o tempo do jogo, em quadros de 0,25 s.
        internal static void Advance(double seconds)
        {
            // The step count rounds up: Advance(2) runs 8 steps, and Advance(0.1) runs one.
            for (double t = 0; t < seconds; t += 0.25)
                MainLoop.Step(0.25f);
        }

        // Roda o laço principal em tempo real até a condição valer ou o prazo acabar.
        internal static bool RunUntil(Func<bool> done, double seconds)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed.TotalSeconds < seconds)
            {
                // Real time passes between steps, unlike Advance.
                Thread.Sleep(50);
                MainLoop.Step(0.05f);
            }
            // The last check decides the result, so a condition met on the final step still
            // counts.
            return done();
        }
    }
}
