using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts MainAntiCheat.exe under Mono as a user does, in a new temporary working folder, reads
/// its log and console, and on Dispose kills by id whatever it started.
/// </summary>
public sealed class AntiCheatRun : IDisposable
{
    public static readonly string BuildFolder = AppDomain.CurrentDomain.BaseDirectory;
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "anticheat-" + Guid.NewGuid().ToString("N"));
    public readonly StringBuilder Console = new StringBuilder();
    public Process Program;
    private readonly List<Process> started = new List<Process>();

    public AntiCheatRun()
    {
        Directory.CreateDirectory(Folder);
    }

    /// <summary>
    /// Starts file in the working folder, its output read into Console.
    /// </summary>
    public Process Start(string file, string arguments, string preload = null)
    {
        ProcessStartInfo info = new ProcessStartInfo(file, arguments);
        info.WorkingDirectory = Folder;
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        info.StandardOutputEncoding = Encoding.UTF8;
        info.EnvironmentVariables["LANG"] = "C.UTF-8";
        if (preload != null) info.EnvironmentVariables["LD_PRELOAD"] = preload;
        Process process = new Process();
        process.StartInfo = info;
        process.OutputDataReceived += (sender, e) => { lock (Console) Console.AppendLine(e.Data); };
        process.Start();
        started.Add(process);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>
    /// Starts MainAntiCheat.exe from the build folder, or exe, with the command ("mono", or a
    /// tracer's command line that ends in mono).
    /// </summary>
    public Process StartProgram(string command = "mono", string exe = null, string preload = null)
    {
        string[] words = command.Split(new char[] { ' ' }, 2);
        string program = "\"" + (exe ?? Path.Combine(BuildFolder, "MainAntiCheat.exe")) + "\"";
        Program = Start(words[0], (words.Length > 1 ? words[1] + " " : "") + program, preload);
        return Program;
    }

    /// <summary>
    /// Starts a copy of /bin/sleep under the given process name, which may start with a folder.
    /// </summary>
    public Process StartNamed(string name)
    {
        string path = Path.Combine(Folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.Copy("/bin/sleep", path);
        return Start(path, "600");
    }

    /// <summary>
    /// Starts MainAntiCheat.exe with a copy of libkernel32.so, under the given file name, loaded
    /// into it by LD_PRELOAD.
    /// </summary>
    public Process StartProgramWithModule(string name)
    {
        string module = Path.Combine(Folder, name);
        File.Copy(Path.Combine(BuildFolder, "libkernel32.so"), module);
        return StartProgram("mono", null, module);
    }

    public string Log
    {
        get
        {
            string path = Path.Combine(Folder, "anti-cheat.log");
            if (!File.Exists(path)) return "";
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }

    /// <summary>
    /// Polls until read() holds text count times, for at most the given seconds.
    /// </summary>
    public static bool WaitFor(Func<string> read, string text, int seconds, int count = 1)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (Regex.Matches(read(), Regex.Escape(text)).Count < count)
        {
            if (DateTime.Now > end) return false;
            Thread.Sleep(200);
        }
        return true;
    }

    public bool WaitForLog(string text, int seconds = 20, int count = 1)
    {
        return WaitFor(() => Log, text, seconds, count);
    }

    public void Dispose()
    {
        // Under a tracer the program's own id is only in its log.
        Match pid = Regex.Match(Log, "PID: (\\d+)");
        if (pid.Success)
        {
            try
            {
                Process program = Process.GetProcessById(int.Parse(pid.Groups[1].Value));
                if (program.ProcessName == "MainAntiCheat") started.Add(program);
            }
            catch { }
        }
        foreach (Process process in started)
        {
            try { if (!process.HasExited) process.Kill(); } catch { }
        }
        try { Directory.Delete(Folder, true); } catch { }
    }
}
