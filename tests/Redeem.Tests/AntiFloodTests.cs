/*
 * Tests the limit on one peer's quick repeat requests and how long claims are remembered.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Redeem.Tests
{
    public class AntiFloodTests
    {
        [Fact]
        public void QuickRequestsRetryTooManyBlockAndADeliveryClearsTheCount()
        {
            Game.OpenWorld();
            long peer = Game.Connect("Ann");

            Assert.Equal("$redeem_claim_code_not_found", Game.Ask(peer, "NOPE-1"));
            for (int attempt = 2; attempt <= 4; attempt++)
                Assert.Equal("$redeem_claim_rate_limited_retry", Game.Ask(peer, "NOPE-1"));
            // The pause is in real time; after it the valid code is delivered and acknowledged,
            // which clears the count.
            Thread.Sleep(2600);
            Assert.Equal("VD_GiveItems", Game.Ask(peer, "ABCD-1234-START"));
            Assert.Equal("$redeem_claim_delivered starter", Game.Ack(peer, "ABCD-1234-START"));

            for (int attempt = 1; attempt <= 5; attempt++)
                Assert.Equal("$redeem_claim_rate_limited_retry", Game.Ask(peer, "NOPE-1"));
            // The block only comes at the sixth quick request, so the four from before the
            // delivery no longer count.
            Assert.Equal("$redeem_claim_rate_limited_blocked", Game.Ask(peer, "NOPE-1"));
            string[] wait = Game.Ask(peer, "NOPE-1").Split(' ');
            Assert.Equal("$redeem_claim_rate_limited_wait", wait[0]);
            // The wait is given in seconds, about 900.
            Assert.InRange(int.Parse(wait[1]), 890, 900);
        }

        [Fact]
        public void ClaimsOlderThanSevenDaysLeaveMemory()
        {
            string data = Game.OpenWorld();
            File.WriteAllText(Path.Combine(data, "code.claimed.yml"),
                $"{DateTime.UtcNow.AddDays(-8):u}\tOLD-1\tstarter\tAnn\n{DateTime.UtcNow.AddDays(-6):u}\tRECENT-1\tstarter\tAnn\n");

            // Reopens on the same folder, unlike Game.OpenWorld, so the claimed file just written
            // is loaded.
            Host.Program.OpenWorld(isServer: true, openServer: true);
            Game.Advance(3);

            // The eight-day-old claim is forgotten; the six-day-old one still blocks its code.
            Assert.Equal("$redeem_claim_code_not_found", Game.Ask(Game.Connect("Bob"), "OLD-1"));
            Assert.Equal("$redeem_claim_code_already_claimed", Game.Ask(Game.Connect("Cid"), "RECENT-1"));
        }
    }
}
