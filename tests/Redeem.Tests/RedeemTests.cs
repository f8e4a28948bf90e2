/*
 * Follows a code through the server, from request to acknowledged claim, and through a client
 * receiving items. Server tests ask from fresh peers and read back the answer token or RPC name;
 * client tests feed a VD_GiveItems package in as if from the server and check the inventory and
 * the RPCs sent.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Redeem.Tests
{
    public class RedeemTests
    {
        [Fact]
        public void TypedCodeDeliversItsPackageAndConsumesTheCode()
        {
            string data = Game.OpenWorld();

            // The host is server and local player at once, so the command delivers with no frames
            // stepped.
            string shown = Game.Shown(() => Terminal.TryRunCommand("redeem ABCD-1234-START"));

            var items = Player.m_localPlayer.GetInventory().GetAllItems();
            Assert.Equal(500, items.Where(i => i.m_shared.m_name == "Coins").Sum(i => i.m_stack));
            // Wood and Stone stack to 50 in the item database, so 100 of each fill two stacks.
            Assert.Equal(new[] { 50, 50 }, items.Where(i => i.m_shared.m_name == "Wood").Select(i => i.m_stack));
            Assert.Equal(new[] { 50, 50 }, items.Where(i => i.m_shared.m_name == "Stone").Select(i => i.m_stack));
            Assert.Contains("items received", shown);
            Assert.Contains("<color=#008000>Code redeemed: package starter delivered.</color>", shown);
            Assert.DoesNotContain("ABCD-1234-START", File.ReadAllText(Path.Combine(data, "code.active.yml")));
            Assert.Contains("ABCD-1234-START", File.ReadAllText(Path.Combine(data, "code.active.yml.bak")));
            // One tab-separated line: UTC time, code, package and player name, with an optional
            // byte-order mark before it.
            Assert.Matches(@"^\uFEFF?\d{4}-\d\d-\d\d \d\d:\d\d:\d\dZ\tABCD-1234-START\tstarter\tHost\n$",
                File.ReadAllText(Path.Combine(data, "code.claimed.yml")));
        }

        [Fact]
        public void ServerRefusesWhatItCannotDeliver()
        {
            string data = Game.OpenWorld();
            File.AppendAllText(Path.Combine(data, "code.active.yml"), "  - Code: LOST-1\n    Package: nowhere\n");
            long ann = Game.Connect("Ann"), bob = Game.Connect("Bob"), cid = Game.Connect("Cid");

            Assert.Equal("$redeem_claim_code_not_found", Game.Ask(ann, "NOPE-0000"));
            Assert.Equal("$redeem_claim_code_invalid", Game.Ask(bob, new string('X', 129)));
            Assert.Equal("$redeem_claim_package_missing", Game.Ask(cid, "LOST-1"));
            Assert.Equal("$redeem_claim_player_disconnected", Game.Ask(12345, "VIP-ONLY-9999"));

            long dan = Game.Connect("Dan"), eve = Game.Connect("Eve"), fay = Game.Connect("Fay");
            Assert.Equal("VD_GiveItems", Game.Ask(dan, "VIP-ONLY-9999"));
            // While Dan's delivery waits for its ack, Eve's ask for the same code is told it is
            // processing.
            Assert.Equal("$redeem_claim_code_processing", Game.Ask(eve, "VIP-ONLY-9999"));
            Assert.Equal("$redeem_claim_delivered vip_bundle", Game.Ack(dan, "VIP-ONLY-9999"));
            Assert.Equal("$redeem_claim_code_already_claimed", Game.Ask(fay, "VIP-ONLY-9999"));
            Assert.EndsWith("\tVIP-ONLY-9999\tvip_bundle\tDan\n", File.ReadAllText(Path.Combine(data, "code.claimed.yml")));
        }

        [Fact]
        public void AckFromAPeerThatDoesNotOwnTheDeliveryConsumesNothing()
        {
            string data = Game.OpenWorld();
            long owner = Game.Connect("Owner"), other = Game.Connect("Other");

            Assert.Equal("VD_GiveItems", Game.Ask(owner, "ABCD-1234-START"));
            // A peer that was not sent the items cannot ack them, and the code stays active.
            Assert.Equal("$redeem_claim_ack_invalid", Game.Ack(other, "ABCD-1234-START"));
            Assert.Contains("ABCD-1234-START", File.ReadAllText(Path.Combine(data, "code.active.yml")));

            // Sem ACK, o code já entregue não sai de novo, nem passados 60 s.
            Thread.Sleep(61000);
            Game.Advance(2);
            Assert.Equal("$redeem_claim_code_processing", Game.Ask(owner, "ABCD-1234-START"));
            // The owner's late ack is still accepted.
            Assert.Equal("$redeem_claim_delivered starter", Game.Ack(owner, "ABCD-1234-START"));
        }

        /// <summary>
        /// Builds the package a server would send (a code, the reward count, then prefab, amount,
        /// quality and an int 0 per reward) and delivers it from the server peer while capturing
        /// the console.
        /// </summary>
        private static string Receive(params (string Prefab, int Amount, int Quality)[] rewards)
        {
            var items = new ZPackage();
            items.Write("GIFT-1");
            items.Write(rewards.Length);
            foreach (var (prefab, amount, quality) in rewards)
            {
                items.Write(prefab);
                items.Write(amount);
                items.Write(quality);
                items.Write(0);
            }
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            return Game.Shown(() => rpc.Deliver(rpc.GetServerPeerID(), "VD_GiveItems", items));
        }

        [Fact]
        public void PlayerGivesNothingAndSendsNoAckWhenAPrefabIsUnknown()
        {
            Game.OpenWorld(isServer: false);

            // One unknown prefab makes the whole package refused, the Coins included.
            Receive(("Coins", 10, 1), ("Unobtainium", 1, 1));

            Assert.Empty(Player.m_localPlayer.GetInventory().GetAllItems());
            Assert.Empty(ZRoutedRpc.instance.m_sent);
        }

        [Fact]
        public void PlayerDropsWhatDoesNotFitAndClampsQuality()
        {
            Game.OpenWorld(isServer: false);

            string shown = Receive(("SwordIron", 1, 9), ("Wood", 1600, 1));

            var items = Player.m_localPlayer.GetInventory().GetAllItems();
            // Quality 9 is clamped to SwordIron's maximum of 4.
            Assert.Equal(4, items.Single(i => i.m_shared.m_name == "SwordIron").m_quality);
            // 1600 Wood is 32 stacks of 50: 31 stacks, 1550 Wood, are kept and the last stack of
            // 50 is reported dropped.
            Assert.Equal(31 * 50, items.Where(i => i.m_shared.m_name == "Wood").Sum(i => i.m_stack));
            Assert.Contains(": 50 Wood", shown.Split('\n').Single(l => l.StartsWith("Dropped on the ground")));
            // The partly dropped delivery is still acknowledged, with exactly one RPC to the
            // server.
            var (target, method, _) = Assert.Single(ZRoutedRpc.instance.m_sent);
            Assert.Equal((ZRoutedRpc.instance.GetServerPeerID(), "VD_AckDelivery"), (target, method));
        }
    }
}
