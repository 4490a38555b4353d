/*
 * Server status file (frames on a dedicated server) and an admin's changed synced settings
 * sent to the server's end when SeneaL UI's mods view closes. A 61 s frame passes any write deadline
 * left by a test.
 */
using System.IO;
using BepInEx;
using Xunit;

namespace SecondServer.Tests
{
    /// <summary>
    /// Each test runs against the one shared plug-in and ZNet from Host, so every change made to
    /// ZNet here is undone through Later.
    /// </summary>
    public class ServerTests : HostTest
    {
        /// <summary>
        /// The status file sits in a "2ndServer" folder under the temporary config path that Host
        /// set up.
        /// </summary>
        private static readonly string Status = Path.Combine(Paths.ConfigPath, "2ndServer", "status.txt");

        /// <summary>
        /// Marks the shared ZNet as dedicated with a world named Midgard; the undo also clears
        /// m_peers, because peers added by a test would otherwise stay on the shared ZNet for later
        /// tests.
        /// </summary>
        private void Dedicated()
        {
            ZNet net = ZNet.instance;
            World world = ZNet.World;
            net.m_dedicated = true;
            ZNet.World = new World { m_name = "Midgard" };
            Later(() => { net.m_dedicated = false; ZNet.World = world; net.m_peers.Clear(); });
        }

        private static void Clear()
        {
            // File.Delete throws when the folder is missing, so the folder is created first,
            // before the plug-in has ever written there.
            Directory.CreateDirectory(Path.GetDirectoryName(Status));
            File.Delete(Status);
        }

        /// <summary>
        /// Null means the file was never written, which the asserts use for "no write happened".
        /// </summary>
        private static string Read() => File.Exists(Status) ? File.ReadAllText(Status) : null;

        [Fact]
        public void DedicatedServerWritesStatusEveryFiveSeconds()
        {
            Clear();
            Host.Frames(1, 61);
            Assert.Null(Read()); // not dedicated
            Dedicated();
            // The tab in the name is expected back as a space at 137, since tabs separate the
            // fields of a player line.
            ZNet.instance.m_peers.Add(new ZNetPeer { m_playerName = "Bo\tb", m_rpc = new ZRpc() });
            Host.Frames(1, 61);
            string text = Read();
            Assert.Matches(@"^time=\d+\nworld=Midgard\nplayers=1\nplayer=Bo b\t61\t30\n$", text);
            // Skips "time=" and parses up to the first newline; the value must be Unix seconds
            // within 5 s of now.
            long time = long.Parse(text[5..text.IndexOf('\n')]);
            Assert.InRange(System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() - time, 0, 5);
            ZNet.instance.m_peers.Add(new ZNetPeer { m_playerName = "Al", m_rpc = new ZRpc() });
            // Only 4 s after the last write, so the new peer is not reported yet; the next 1.1 s
            // frame crosses five seconds.
            Host.Frames(1, 4);
            Assert.Equal(text, Read());
            Host.Frames(1, 1.1f);
            // The second field follows frame time: Bo b goes from 61 to 66 after 4 + 1.1 s, and
            // Al, added 5.1 s ago, reads 5.
            Assert.Matches(@"players=2\nplayer=Bo b\t66\t30\nplayer=Al\t5\t30\n$", Read());
            // The write leaves no status.txt.tmp file behind.
            Assert.False(File.Exists(Status + ".tmp"));
        }

        [Fact]
        public void FailedWriteLogsWarningAndRetriesAfterAMinute()
        {
            Dedicated();
            Clear();
            // A directory at the .tmp path makes the write fail.
            Directory.CreateDirectory(Status + ".tmp");
            var log = Log();
            Host.Frames(1, 61);
            // Removed right after the failing frame so that the retry can succeed.
            Directory.Delete(Status + ".tmp");
            Assert.Contains("[Warning: 2ndServer] Server status: could not write " + Status, log.ToString());
            // 59 s after the failure nothing is written yet; the 1.1 s frame that follows brings
            // it past 60 s.
            Host.Frames(1, 59);
            Assert.Null(Read());
            Host.Frames(1, 1.1f);
            Assert.Contains("players=0", Read());
        }

        /// <summary>
        /// Captures console output so log lines can be searched; the undo puts the old writer back.
        /// </summary>
        private StringWriter Log()
        {
            var log = new StringWriter();
            var console = System.Console.Out;
            System.Console.SetOut(log);
            Later(() => System.Console.SetOut(console));
            return log;
        }

        // a local player, on the server's admin list or not
        private void Admin(bool on)
        {
            // Dispose sets m_localPlayer back to null.
            long id = (Player.m_localPlayer = Make<Player>()).GetPlayerID();
            if (!on) return;
            ZNet.instance.m_adminList.Add(id);
            Later(() => ZNet.instance.m_adminList.Remove(id));
        }

        /// <summary>
        /// Jotunn's log line when the server's end receives synced settings; the tests look only
        /// for this prefix.
        /// </summary>
        private const string Received = "[Info   : Jotunn] Config sync: received ";

        [Fact]
        public void AdminClosingModsViewSendsChangedSyncedSetting()
        {
            Admin(true);
            var log = Log();
            // A changed synced setting; closing the mods view is what sends it.
            Set("Combat", "World-level fists", false);
            SeneaLUI.Hud.ModsView.SetOpen(false);
            Assert.Contains(Received + "1 setting(s) from peer 1", log.ToString());
        }

        [Fact]
        public void OpeningNonAdminOrNoZNetSendsNothing()
        {
            Admin(true);
            var log = Log();
            Set("Combat", "Fists bonus multiplier", 3.25f);
            // Opening the view sends nothing, even with a changed setting.
            SeneaLUI.Hud.ModsView.SetOpen(true);
            Assert.DoesNotContain(Received, log.ToString());
            ZNet net = ZNet.instance;
            // With no ZNet, closing sends nothing; the undo restores ZNet.instance if an assert
            // fails first.
            ZNet.instance = null;
            Later(() => ZNet.instance = net);
            SeneaLUI.Hud.ModsView.SetOpen(false);
            Assert.DoesNotContain(Received, log.ToString());
            ZNet.instance = net;
            // A non-admin local player replaces the admin one.
            Admin(false);
            SeneaLUI.Hud.ModsView.SetOpen(false);
            Assert.DoesNotContain(Received, log.ToString());
        }
    }
}
