/*
 * Integration tests that run the program through AntiCheatRun in a fresh temporary folder, first
 * set up a condition (a renamed copy of sleep, a preloaded module, an X window, a tracer or a
 * renamed executable), then start the program and poll its log for expected lines. Detection cases
 * require the program to exit within a timeout, while allowed cases require it to keep running
 * without the alarm text. Disposing each run kills what it started, and the assembly attribute
 * makes the tests run one at a time.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

public class StartTests
{
    [Fact]
    public void StartsAllMonitorsAndKeepsRunning()
    {
        using (AntiCheatRun run = new AntiCheatRun())
        {
            run.StartProgram();
            // A count of two means the line must have been logged twice within 25 seconds, so the
            // program has kept running across more than one check.
            Assert.True(run.WaitForLog("Wrapper ainda em execução", 25, 2), run.Log);
            Assert.Contains("ANTI-CHEAT INICIADO no processo: MainAntiCheat", run.Log);
            Assert.Contains("Todos os sistemas de proteção inicializados!", run.Log);
            string console;
            // Output handlers append on another thread under this same lock, so the snapshot is
            // taken inside it.
            lock (run.Console) console = run.Console.ToString();
            Assert.Contains("ANTI-CHEAT INICIADO no processo: MainAntiCheat", console);
            Assert.Contains("Todos os sistemas de proteção inicializados!", console);
            Assert.False(run.Program.HasExited);
        }
    }
}

public class CaptureToolTests
{
    [Fact]
    public void EndsSnippingTool()
    {
        using (AntiCheatRun run = new AntiCheatRun())
        {
            // The fake tool starts before the program so it is already running at the first scan,
            // and since it sleeps 600 seconds, an exit within five seconds can only come from the
            // program ending it.
            Process tool = run.StartNamed("snippingtool");
            run.StartProgram();
            Assert.True(run.WaitForLog("Ferramenta de captura finalizada: snippingtool"), run.Log);
            Assert.True(tool.WaitForExit(5000));
        }
    }
}

public class CheatProcessTests
{
    [Fact]
    public void CheatProcessShutsDown()
    {
        using (AntiCheatRun run = new AntiCheatRun())
        {
            run.StartNamed("cheatengine");
            run.StartProgram();
            Assert.True(run.WaitForLog("DESLIGAMENTO DE EMERGÊNCIA"), run.Log);
            Assert.Contains("PROCESSO DE CHEAT DETECTADO: cheatengine", run.Log);
            // The program must end on its own within ten seconds of the shutdown line.
            Assert.True(run.Program.WaitForExit(10000));
        }
    }

    /// <summary>
    /// The first name contains a cheat name but is expected to be allowed. The second puts the copy
    /// in a win32 subfolder so the process name is just notes.
    /// </summary>
    [Theory]
    [InlineData("obs-cheatengine", "Software de gravação permitido detectado: obs-cheatengine")]
    [InlineData("win32/notes", "Iniciando monitoramento de processos...")]
    public void HarmlessProcessIsAllowed(string name, string logged)
    {
        using (AntiCheatRun run = new AntiCheatRun())
        {
            run.StartNamed(name);
            run.StartProgram();
            Assert.True(run.WaitForLog(logged), run.Log);
            // WaitForExit returning false means the program was still running after three seconds.
            Assert.False(run.Program.WaitForExit(3000));
            Assert.DoesNotContain("PROCESSO DE CHEAT DETECTADO", run.Log);
        }
    }
}

public class ModuleTests
{
    [Fact]
    public void PreloadedSpeedhackShutsDown()
    {
        using (AntiCheatRun run = new AntiCheatRun())
        {
            // The native library is loaded under this file name, so the program's module list
            // contains it.
            run.StartProgramWithModule("libspeedhack.so");
            Assert.True(run.WaitForLog("MÓDULO SUSPEITO DETECTADO: libspeedhack.so"), run.Log);
            Assert.True(run.Program.WaitForExit(10000));
        }
    }

    [Fact]
    public void DebugHelperModuleIsAllowed()
    {
        using (AntiCheatRun run = new AntiCheatRun())
        {
            run.StartProgramWithModule("dbghelp.dll");
            Assert.True(run.WaitForLog("Iniciando monitoramento de processos..."), run.Log);
            Assert.False(run.Program.WaitForExit(3000));
            Assert.DoesNotContain("MÓDULO SUSPEITO DETECTADO", run.Log);
        }
    }
}

public class WindowTests
{
    private static string WindowTree()
    {
        // xwininfo prints every window with its title in quotes and needs a running X display.
        Process xwininfo = Process.Start(new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true });
        string tree = xwininfo.StandardOutput.ReadToEnd();
        xwininfo.WaitForExit();
        return tree;
    }

    private static void OpenWindow(AntiCheatRun run, string title)
    {
        // Xvfb resets when its last client leaves, and an xmessage that connects meanwhile exits at
        // once: it is started again, a few times at most.
        Process window = null;
        // The first pass always starts xmessage, and a further pass runs only while the previous
        // one exited within a second, for five starts at most.
        for (int attempt = 0; attempt < 5 && (window == null || window.WaitForExit(1000)); attempt++)
        {
            window = run.Start("xmessage", "-title \"" + title + "\" hi");
        }
        // Quoting the title keeps a longer title that merely contains it from matching.
        Assert.True(AntiCheatRun.WaitFor(WindowTree, "\"" + title + "\"", 10), WindowTree());
    }

    [Fact]
    public void SuspiciousTitleRaisesAlert()
    {
        using (AntiCheatRun run = new AntiCheatRun())
        {
            OpenWindow(run, "Cheat Engine 7.5");
            run.StartProgram();
            Assert.True(run.WaitForLog("JANELA SUSPEITA DETECTADA: Cheat Engine 7.5"), run.Log);
            // The alert shows up as a window of its own, and the program keeps running, unlike a
            // shutdown.
            Assert.True(AntiCheatRun.WaitFor(WindowTree, "\"Janela Suspeita Detectada\"", 20), WindowTree());
            Assert.False(run.Program.HasExited);
        }
    }

    [Theory]
    [InlineData("Cheat Launcher")]
    [InlineData("Robot Simulator")]
    public void HarmlessTitleIsIgnored(string title)
    {
        using (AntiCheatRun run = new AntiCheatRun())
        {
            OpenWindow(run, title);
            run.StartProgram();
            Assert.True(run.WaitForLog("Iniciando monitoramento de janelas..."), run.Log);
            // No alert line may appear within nine seconds of window monitoring starting.
            Assert.False(run.WaitForLog("JANELA SUSPEITA DETECTADA", 9), run.Log);
        }
    }
}

public class DebuggerTests
{
    [Fact]
    public void TracerShutsDown()
    {
        using (AntiCheatRun run = new AntiCheatRun())
        {
            // StartProgram splits at the first space, so strace is the executable and Program
            // refers to strace, which waits for its traced child. Dispose finds the program's own
            // id in its log.
            run.StartProgram("strace -f -o /dev/null mono");
            Assert.True(run.WaitForLog("DESLIGAMENTO DE EMERGÊNCIA: Debugger detectado"), run.Log);
            Assert.True(run.Program.WaitForExit(10000));
        }
    }
}

public class BehaviourTests
{
    [Fact]
    public void UnknownHostNameIsReported()
    {
        using (AntiCheatRun run = new AntiCheatRun())
        {
            run.StartProgram();
            Assert.True(run.WaitForLog("PROCESSO NÃO RECONHECIDO: mainanticheat"), run.Log);
        }
    }

    [Fact]
    public void WhitelistedHostNameIsNotReported()
    {
        using (AntiCheatRun run = new AntiCheatRun())
        {
            // Only the names holding MainAntiCheat change, so the program runs as launcher while
            // the native libraries keep their names.
            foreach (string file in new string[] { "MainAntiCheat.exe", "MainAntiCheat.exe.config", "libkernel32.so", "libuser32.so" })
            {
                File.Copy(Path.Combine(AntiCheatRun.BuildFolder, file), Path.Combine(run.Folder, file.Replace("MainAntiCheat", "launcher")));
            }
            run.StartProgram("mono", Path.Combine(run.Folder, "launcher.exe"));
            Assert.True(run.WaitForLog("Iniciando análise de comportamento..."), run.Log);
            Assert.False(run.WaitForLog("PROCESSO NÃO RECONHECIDO", 3), run.Log);
        }
    }
}

public class MemoryTests
{
    [Fact]
    public void IntegrityAndInjectionChecksRun()
    {
        using (AntiCheatRun run = new AntiCheatRun())
        {
            run.StartProgram();
            // The integrity line is only checked once the injection scan has been logged.
            Assert.True(run.WaitForLog("Scan por código injetado executado"), run.Log);
            Assert.Contains("Verificação de integridade de memória executada", run.Log);
            Assert.DoesNotContain("Erro na verificação de memória", run.Log);
        }
    }
}

public class WatchdogTests
{
    [Fact]
    public void FindsRunningGame()
    {
        using (AntiCheatRun run = new AntiCheatRun())
        {
            Process game = run.StartNamed("DragonNest");
            run.StartProgram();
            // The log must name the id of the sleep copy running as DragonNest.
            Assert.True(run.WaitForLog("Jogo encontrado em execução, PID: " + game.Id), run.Log);
        }
    }
}
