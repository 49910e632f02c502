/*
 * Runs ServerAdmin.exe under Mono in a temporary folder holding a bare git repository, a clone of
 * it used as the save folder, and a copied test executable in Pal/Binaries/Win64. Each test
 * creates a Watchdog that starts the process and queues its output lines, then blocks in WaitFor
 * until a regex matches a queued line. Disposal kills the process, waits for each launched child
 * to print its pid, kills those pids and deletes the folder. Run executes commands synchronously
 * for setup and for reading the backup repository.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

public class ServerAdminTests
{
    /// <summary>
    /// Group 1 captures the printed process id and group 2 everything after "args: ".
    /// </summary>
    private const string StandIn = @"stand-in pid (\d+) args: (.*)";

    [Fact]
    public void StartsTheServerWithItsLaunchArguments()
    {
        using (var watchdog = new Watchdog())
        {
            Assert.Equal(
                "port=8211 players=32 EpicApp=PalServer -useperfthreads -NoAsyncLoadingThread -UseMultithreadForDS -ServerName=DemoWorld",
                watchdog.WaitFor(StandIn).Groups[2].Value);
        }
    }

    [Fact]
    public void BacksTheSaveFolderUpOnceAtStart()
    {
        using (var watchdog = new Watchdog())
        {
            watchdog.WaitFor("git end$");
            Assert.Contains(watchdog.Lines, line => line.StartsWith("To " + watchdog.Root));
            // The commit subject must have the shape of a date and time.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", Run(watchdog.Root, "git", "-C backup.git log -1 --format=%s"));
            Assert.Equal("world 1", Run(watchdog.Root, "git", "-C backup.git show HEAD:world.sav"));
            // The next backup is due in 3 hours, not at the next check a second later.
            Thread.Sleep(3000);
            // Assert.Single fails on zero matching lines as well as on two or more.
            Assert.Single(watchdog.Lines, line => line.EndsWith("git begin"));
        }
    }

    [Fact]
    public void StartsTheServerAgainWhenItHasExited()
    {
        using (var watchdog = new Watchdog())
        {
            var first = watchdog.WaitFor(StandIn).Groups[1].Value;
            Process.GetProcessById(int.Parse(first)).Kill();
            watchdog.WaitFor("^Start Server HasExited");
            watchdog.WaitFor("^Start Server ReStartOK$");
            // The lookahead skips lines carrying the first pid; its trailing space keeps a first
            // pid of 12 from also rejecting 123.
            var second = watchdog.WaitFor(@"stand-in pid (?!" + first + @" )(\d+)").Groups[1].Value;
            Assert.False(Process.GetProcessById(int.Parse(second)).HasExited);
        }
    }

    private static string Run(string folder, string command, string arguments)
    {
        // Standard error is not redirected, and the exit code is never checked.
        var start = new ProcessStartInfo(command, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true };
        using (var process = Process.Start(start))
        {
            return process.StandardOutput.ReadToEnd().Trim();
        }
    }

    // ServerAdmin.exe under Mono in a save folder laid out as on a server; its output carries the stand-in's.
    private sealed class Watchdog : IDisposable
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);
        /// <summary>
        /// A fresh GUID gives each Watchdog its own folder.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "ServerAdmin." + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// OutputDataReceived fires on another thread while the test thread reads, hence the
        /// concurrent queue.
        /// </summary>
        public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
        private readonly Process _process;

        public Watchdog()
        {
            Directory.CreateDirectory(Root);
            // The clone makes backup.git its origin, and the identity config lets commits succeed
            // there.
            Run(Root, "sh", "-c \"mkdir -p Pal/Binaries/Win64 && cp '" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PalServer-Win64-Test-Cmd.exe") + "' Pal/Binaries/Win64"
                + " && git init -q --bare backup.git && git clone -q backup.git Pal/Saved && cd Pal/Saved"
                + " && git config user.name Admin && git config user.email admin@localhost && printf 'world 1' > world.sav\"");
            _process = new Process { StartInfo = new ProcessStartInfo("mono", typeof(ServerAdmin).Assembly.Location)
            {
                WorkingDirectory = Path.Combine(Root, "Pal", "Saved"), UseShellExecute = false, RedirectStandardOutput = true
            } };
            // Data is null at end of stream; storing "" keeps every line non-null for Regex.
            _process.OutputDataReceived += (sender, e) => Lines.Enqueue(e.Data ?? "");
            _process.Start();
            // BeginOutputReadLine is valid only after Start.
            _process.BeginOutputReadLine();
        }

        public Match WaitFor(string pattern)
        {
            Match found = null;
            // The whole queue is rescanned on each spin, so the earliest matching line wins; found
            // stays null on timeout.
            SpinWait.SpinUntil(() => (found = Lines.Select(line => Regex.Match(line, pattern)).FirstOrDefault(m => m.Success)) != null, Timeout);
            Assert.True(found != null, pattern + " not in:\n" + string.Join("\n", Lines));
            return found;
        }

        public void Dispose()
        {
            // Kill is skipped once the process has exited, because Process.Kill throws in that
            // case.
            if (!_process.HasExited) _process.Kill();
            _process.WaitForExit((int)Timeout.TotalMilliseconds);
            // Every start of the stand-in but the first follows a HasExited line; wait until each has printed its id.
            var starts = 1 + Lines.Count(line => line.StartsWith("Start Server HasExited"));
            // On timeout this falls through and kills whatever pids were printed.
            SpinWait.SpinUntil(() => Lines.Count(line => Regex.IsMatch(line, StandIn)) >= starts, Timeout);
            // Non-matching lines add empty strings, which only add spaces to the argument list.
            Run(Root, "kill", string.Join(" ", Lines.Select(line => Regex.Match(line, StandIn).Groups[1].Value)));
            Directory.Delete(Root, true);
        }
    }
}
