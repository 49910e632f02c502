/*
 * Launches a game server executable, then polls once a second to keep it running and to commit and
 * push the working directory with git at intervals. Main starts the process and, in its loop,
 * compares the time since _lastSaveTime with SaveInterval hours to run git add, commit and push
 * through CreateProcess. If the server has exited it is restarted, and Main returns if any start
 * fails.
 */
using System;

/// <summary>
/// 自定义启动服务器监控
/// </summary>
public static class ServerAdmin
{
    private const int SaveInterval = 3;
    private const string ServerFileName = @"..\Binaries\Win64\PalServer-Win64-Test-Cmd.exe";

    private const string Arguments =
        @"port=8211 players=32 EpicApp=PalServer -useperfthreads -NoAsyncLoadingThread -UseMultithreadForDS  -ServerName=""DemoWorld""";

    /// <summary>
    /// This past start value makes the first loop pass commit at once.
    /// </summary>
    private static DateTime _lastSaveTime = new DateTime(2024, 1, 24);
    private static System.Diagnostics.Process _process;

    private static void Main(string[] args)
    {
        _process = System.Diagnostics.Process.Start(ServerFileName, Arguments);

        if (_process == null || _process.HasExited)
        {
            Console.WriteLine("Start Server Failed!!!");
            return;
        }

        while (true)
        {
            System.Threading.Thread.Sleep(1000);
            var now = DateTime.Now;
            TimeSpan differenceTime = now - _lastSaveTime;
            // Days > 0 already implies TotalHours > 24, so in effect a save runs once more than
            // three hours have passed; for example, 3h01m triggers it and 2h59m does not.
            if (differenceTime.Days > 0 || differenceTime.TotalHours > SaveInterval)
            {
                _lastSaveTime = now;
                System.Threading.Thread.Sleep(1000);
                Console.WriteLine("@@@@@@@@@@@@git begin");
                string result;
                CreateProcess("git", "add .", out result);
                CreateProcess("git", string.Format(@"commit -m ""{0:yyyy-MM-dd HH:mm:ss}""", DateTime.Now), out result);
                CreateProcess("git", "push", out result);
                // Only the push output is printed, because each call overwrites result.
                Console.WriteLine(result);
                System.Threading.Thread.Sleep(1000);
                Console.WriteLine("@@@@@@@@@@@@git end");
            }

            // While the server runs, continue skips the restart code, so falling through means it
            // has exited.
            if (_process != null)
            {
                if (!_process.HasExited)
                    continue;
            }

            Console.WriteLine($"Start Server HasExited !!!!!!!!!!!!!!!!{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            _process = System.Diagnostics.Process.Start(ServerFileName, Arguments);

            if (_process == null || _process.HasExited)
            {
                Console.WriteLine("Start Server Failed!!!");
                return;
            }
            else
            {
                Console.WriteLine("Start Server ReStartOK");
            }
        }
    }


    private static bool CreateProcess(string command, string arguments, out string output)
    {
        var process = new System.Diagnostics.Process();

        process.StartInfo.FileName = command;
        process.StartInfo.Arguments = arguments;
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        process.StartInfo.UseShellExecute = false;
        process.Start();
        // Stdout is read asynchronously while stderr is read synchronously, so a full pipe cannot
        // block the child process.
        var standardOutput = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        output = standardOutput.Result + error;
        process.WaitForExit();
        process.Dispose();
        if (string.IsNullOrEmpty(error))
        {
            return true;
        }

        return false;
    }
}
