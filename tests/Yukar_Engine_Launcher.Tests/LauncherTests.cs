/*
 * Runs the built launcher under mono as a child process in a throwaway game folder, then judges it
 * only by what it leaves on disk or writes to standard error. xUnit builds a new instance for each
 * test, so the constructor gives every test a fresh folder and Dispose removes it. Tests write a
 * pack through PackExport.Pack, start the launcher with Start, and wait for it through WaitClosed
 * before checking files. The copied player writes player.log when it is started, which shows
 * whether it ran and with what arguments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace Yukar_Engine_Launcher.Tests
{
    /// <summary>
    /// Runs the built launcher with mono in a fresh game folder, with TMPDIR pointed at the test's
    /// own folder. Needs DISPLAY and xdotool.
    /// </summary>
    public class LauncherTests : IDisposable
    {
        private static readonly string launcherPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Yukar_Engine_Launcher.exe");
        /// <summary>
        /// A new Guid for each instance gives each test a folder that no other test shares.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "launcher_test_" + Guid.NewGuid().ToString("N"));
        private string Game => Path.Combine(root, "game");
        private string TmpDir => Path.Combine(root, "tmp");
        private string PackPath => Path.Combine(Game, "data", "data.rbpack");
        private string PlayerLog => Path.Combine(Game, "data", "player.log");

        private static readonly byte[] binary = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        private static readonly Dictionary<string, byte[]> readmeOnly = new Dictionary<string, byte[]> { { "readme.txt", Encoding.UTF8.GetBytes("hello") } };

        public LauncherTests()
        {
            Directory.CreateDirectory(Path.Combine(Game, "data"));
            Directory.CreateDirectory(TmpDir);
            // The player writes player.log beside itself, so copying it into data is why PlayerLog
            // points there.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bakinplayer.exe"), Path.Combine(Game, "data", "bakinplayer.exe"));
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private void Pack(Dictionary<string, byte[]> files, bool isSteam = false)
        {
            PackExport.Pack(files, PackPath, "Test Game", 480, isSteam);
        }

        private Process Start(string args)
        {
            // The launcher path is quoted so that a path with spaces stays one argument to mono.
            var info = new ProcessStartInfo("mono", "\"" + launcherPath + "\" " + args)
            {
                WorkingDirectory = Game,
                UseShellExecute = false,
                RedirectStandardError = true,
            };
            // Mono takes Path.GetTempPath from TMPDIR, so the launcher extracts under TmpDir,
            // where Extracted looks.
            info.EnvironmentVariables["TMPDIR"] = TmpDir;
            return Process.Start(info);
        }

        /// <summary>
        /// Waits for the launcher to close and returns what it wrote to standard error.
        /// </summary>
        private static string WaitClosed(Process process)
        {
            // Standard error is read to its end before waiting, because a full redirected pipe
            // would keep the launcher from exiting and the wait would time out.
            string error = process.StandardError.ReadToEnd();
            Assert.True(process.WaitForExit(30000), "the launcher did not close");
            return error;
        }

        private string Run(string args = "")
        {
            return WaitClosed(Start(args));
        }

        private string[] Extracted()
        {
            string folder = Path.Combine(TmpDir, "bakin_engine_tmp");
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories) : new string[0];
        }

        private string[] WaitPlayerLog()
        {
            // Polls up to 100 times at 100 ms, about 10 seconds; the extra 200 ms lets the player
            // finish writing once the file exists.
            for (int i = 0; i < 100 && !File.Exists(PlayerLog); i++) Thread.Sleep(100);
            Thread.Sleep(200);
            return File.ReadAllLines(PlayerLog);
        }

        [Fact]
        public void LaunchExtractsThePackAndStartsThePlayer()
        {
            Pack(new Dictionary<string, byte[]>
            {
                { "sub/readme.txt", Encoding.UTF8.GetBytes("hello") },
                { "map.dlp", binary },
                { "plugin.dll", binary.Reverse().ToArray() },
            });

            Run();

            string tmpPath = Directory.GetDirectories(Path.Combine(TmpDir, "bakin_engine_tmp")).Single();
            // The player gets one argument: "/TMP=" then the data folder, the launcher path, the
            // extraction folder and 1, joined by "|".
            Assert.Equal(new[] { "/TMP=" + Path.Combine(Game, "data") + "|" + launcherPath + "|" + tmpPath + "|1" }, WaitPlayerLog());
            Assert.Equal("hello", File.ReadAllText(Path.Combine(tmpPath, "sub", "readme.txt")));
            Assert.Equal(binary, File.ReadAllBytes(Path.Combine(tmpPath, "map.dlp")));
            // The dll entry is expected in the game's data folder rather than in the extraction
            // folder.
            Assert.Equal(binary.Reverse().ToArray(), File.ReadAllBytes(Path.Combine(Game, "data", "plugin.dll")));
        }

        [Fact]
        public void DebugShowsTheCommandLineInsteadOfStartingThePlayer()
        {
            Pack(readmeOnly);

            var launcher = Start("/debug");
            // --sync makes xdotool wait until a visible window named exactly OK appears; the first
            // output line is its window id.
            var search = Process.Start(new ProcessStartInfo("xdotool", "search --sync --onlyvisible --name ^OK$") { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.True(search.WaitForExit(30000), "no message box");
            string button = search.StandardOutput.ReadToEnd().Split('\n')[0];
            Process.Start("xdotool", "mousemove --window " + button + " 5 5 click 1").WaitForExit();
            WaitClosed(launcher);

            // Gives a late player start two seconds to write its log before checking that none was
            // written.
            Thread.Sleep(2000);
            Assert.False(File.Exists(PlayerLog));
        }

        [Fact]
        public void CleanDeletesTheFolder()
        {
            string folder = Path.Combine(root, "used", "sub");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "save.txt"), "x");

            Run("/CLEAN=" + Path.Combine(root, "used"));

            Assert.False(Directory.Exists(Path.Combine(root, "used")));
        }

        [Theory]
        [InlineData("no pack")]
        [InlineData("magic")]
        [InlineData("version 2")]
        [InlineData("digest")]
        public void RefusedPackIsNotExtracted(string fault)
        {
            if (fault != "no pack")
            {
                Pack(readmeOnly);
                byte[] pack = File.ReadAllBytes(PackPath);
                // Magic at 0, version at 6 and 7, the name's length at 16, then the name, the app
                // id, the digest's length and the digest.
                if (fault == "magic") pack[0] = (byte)'X';
                // The version is stored high byte first, so byte 7 is the low byte and setting it
                // to 2 makes version 2.
                if (fault == "version 2") pack[7] = 2;
                // With "Test Game" the name length is 9, so the name fills bytes 17 to 25, the app
                // id 26 to 29 and the digest length 30; 17 + 9 + 5 = 31 is the first digest byte.
                if (fault == "digest") pack[17 + pack[16] + 5] ^= 0xFF;
                File.WriteAllBytes(PackPath, pack);
            }

            Run();

            Assert.Empty(Extracted());
            // Only with no pack is the player also required not to start.
            if (fault == "no pack") Assert.False(File.Exists(PlayerLog));
        }

        [Fact]
        public void SteamProtectedPackIsRefusedWithoutSteam()
        {
            // The Steamworks.NET stand-in lies beside the launcher; the game folder has no
            // steam_api.dll.
            Pack(readmeOnly, true);

            string error = Run();

            Assert.Contains("CORRECT_API_HASH", error);
            Assert.Empty(Extracted());
        }

        [Fact]
        public void EntriesLeavingTheTargetFolderAreNotWritten()
        {
            Pack(new Dictionary<string, byte[]>
            {
                { "readme.txt", Encoding.UTF8.GetBytes("hello") },
                { "../x.txt", Encoding.UTF8.GetBytes("outside") },
                { "../x.dll", binary },
            });

            Run();

            WaitPlayerLog();
            // Only readme.txt may be extracted; neither "../" entry may land outside its target
            // folder.
            Assert.Single(Extracted());
            Assert.False(File.Exists(Path.Combine(TmpDir, "bakin_engine_tmp", "x.txt")));
            Assert.False(File.Exists(Path.Combine(Game, "x.dll")));
        }
    }
}
