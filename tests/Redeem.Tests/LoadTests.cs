/*
 * Covers the BepInEx config file and which sessions create data files. Game loads the plug-in once
 * for all tests, so the reload test puts the cfg back before it ends.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Xunit;

namespace Redeem.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadingWritesTheCfgWithLockConfiguration()
        {
            string[] cfg = File.ReadAllLines(Game.CfgPath);

            Assert.Equal("caldebex.Redeem.cfg", Path.GetFileName(Game.CfgPath));
            Assert.Contains("[01 - General]", cfg);
            Assert.Contains("LockConfiguration = true", cfg);
        }

        [Fact]
        public void EditedCfgIsReloadedOnTheServerAndNotOnAClient()
        {
            ConfigEntry<bool> locked = Game.Plugin.Config.Bind("01 - General", "LockConfiguration", true);
            string original = File.ReadAllText(Game.CfgPath);
            try
            {
                Game.OpenWorld(isServer: false);
                File.WriteAllText(Game.CfgPath, original.Replace("LockConfiguration = true", "LockConfiguration = false"));
                // A client session does not pick up the edit within two seconds.
                Assert.False(Game.RunUntil(() => !locked.Value, 2));

                Game.OpenWorld();
                // The file already says false, so a bare newline is appended just to change it for
                // the server session to notice.
                File.AppendAllText(Game.CfgPath, "\n");
                Assert.True(Game.RunUntil(() => !locked.Value, 5));
            }
            finally
            {
                File.WriteAllText(Game.CfgPath, original);
                // Waits for the lock to read true again so later tests start from the original
                // cfg.
                Game.RunUntil(() => locked.Value, 5);
            }
        }

        [Fact]
        public void OnlyAServerSessionCreatesTheDataFiles()
        {
            Assert.False(Directory.Exists(Game.OpenWorld(isServer: false)));
            // Neither a client session nor a server closed to others creates Redeem_data.
            Assert.False(Directory.Exists(Game.OpenWorld(openServer: false)));

            string server = Game.OpenWorld();
            string[] files = { "packages.yml", "code.active.yml", "code.claimed.yml", "code.insert.yml" };
            Assert.All(files, f => Assert.True(File.Exists(Path.Combine(server, f)), f));
            Assert.Contains("Id: starter", File.ReadAllText(Path.Combine(server, "packages.yml")));
        }
    }
}
