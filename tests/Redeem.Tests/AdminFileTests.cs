/*
 * Checks how the server takes up hand-edited files in Redeem_data. Each test opens a fresh world,
 * writes YAML, lets game time pass with Game.Advance, then reads the files back or asks for a code
 * from a connected peer. An answer of VD_GiveItems means the server sent that peer its items, so
 * the code was live.
 */
using System.IO;
using Xunit;

namespace Redeem.Tests
{
    public class AdminFileTests
    {
        [Fact]
        public void ValidInsertBatchGoesIntoActiveCodesAndEmptiesTheFile()
        {
            string data = Game.OpenWorld();
            string insert = Path.Combine(data, "code.insert.yml");
            File.WriteAllText(insert, "Codes:\n  - Code: BATCH-1\n    Package: starter\n  - Code: BATCH-2\n    Package: vip_bundle\n");

            // Two seconds is eight 0.25 s frames, enough for the insert file to be applied.
            Game.Advance(2);

            string active = File.ReadAllText(Path.Combine(data, "code.active.yml"));
            Assert.Contains("Code: BATCH-1", active);
            Assert.Contains("Code: BATCH-2", active);
            Assert.DoesNotContain("Code:", File.ReadAllText(insert));
            Assert.Equal("VD_GiveItems", Game.Ask(Game.Connect("Ann"), "BATCH-2"));
        }

        [Fact]
        public void InsertBatchWithAnyBadEntryAppliesNothing()
        {
            string data = Game.OpenWorld();
            string insert = Path.Combine(data, "code.insert.yml"), activePath = Path.Combine(data, "code.active.yml");
            File.WriteAllText(Path.Combine(data, "code.claimed.yml"), "2026-12-01 10:00:00Z\tUSED-1\tstarter\tAnn\n");
            string active = File.ReadAllText(activePath);
            string good = "Codes:\n  - Code: FRESH-1\n    Package: starter\n";

            // After the same valid FRESH-1 entry comes, in turn, an already active code, an
            // already claimed one, an unknown package and a misspelt key.
            foreach (string bad in new[]
            {
                "  - Code: ABCD-1234-START\n    Package: starter\n",
                "  - Code: USED-1\n    Package: starter\n",
                "  - Code: FRESH-2\n    Package: nowhere\n",
                "  - Code: FRESH-2\n    Pakage: starter\n",
            })
            {
                File.WriteAllText(insert, good + bad);
                Game.Advance(2);

                // Neither file changes, so even FRESH-1 is held back; since it never lands, each
                // pass tests one bad entry alone.
                Assert.Equal(good + bad, File.ReadAllText(insert));
                Assert.Equal(active, File.ReadAllText(activePath));
            }
        }

        [Fact]
        public void EditedDataFilesAreReloadedAndABrokenFileKeepsTheDataBefore()
        {
            string data = Game.OpenWorld();
            string packages = Path.Combine(data, "packages.yml"), codes = Path.Combine(data, "code.active.yml");
            File.AppendAllText(packages, "  - Id: bonus\n    Items:\n      - Prefab: Wood, Amount: 5\n");
            File.AppendAllText(codes, "  - Code: BONUS-1\n    Package: bonus\n  - Code: BONUS-2\n    Package: bonus\n  - Code: BONUS-3\n    Package: bonus\n");
            Game.Advance(2);
            Assert.Equal("VD_GiveItems", Game.Ask(Game.Connect("Ann"), "BONUS-1"));

            File.AppendAllText(packages, "      - Prefab: Stone, Amount: lots\n");
            // The bad Amount stops packages.yml from loading, and the packages from before stay in
            // use, as BONUS-2 shows.
            string logged = Game.Shown(() => Game.Advance(2));
            Assert.Contains("packages.yml was not loaded: line 16: invalid number in 'Amount'.", logged);
            Assert.Equal("VD_GiveItems", Game.Ask(Game.Connect("Bob"), "BONUS-2"));

            File.WriteAllText(codes, "Codes:\n  - Code: BONUS-3\n    Bundle: bonus\n");
            string answer = null;
            // No frames pass before this ask, yet the failed reload of code.active.yml is logged
            // while it is handled.
            logged = Game.Shown(() => answer = Game.Ask(Game.Connect("Cid"), "BONUS-3"));
            Assert.Contains("code.active.yml was not loaded: line 3:", logged);
            Assert.Equal("VD_GiveItems", answer);
        }
    }
}
