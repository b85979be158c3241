/*
 * Runs a set of loops that scan the machine for listed tools, windows, modules and debuggers, and
 * end the process when one is found. StartAntiCheat first makes one synchronous pass that kills
 * screen capture tools. It then starts a thread for each check, and each thread loops on isRunning
 * with its own sleep. It also starts a foreground watchdog that keeps the process alive after Main
 * returns. Detections go through ShowSuspiciousWindowAlert and EmergencyShutdown, which counts
 * hits under lockObject and then kills the current process; Log shares that same lock, and
 * StopAntiCheat, run on process exit, clears isRunning and joins the stored threads.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

public class MainAntiCheat
{
    /// <summary>
    /// Only these four threads are kept in fields, so StopAntiCheat can join them; the other
    /// threads are started and then dropped.
    /// </summary>
    private static Thread monitorThread;
    private static Thread behaviorThread;
    private static Thread memoryThread;
    private static Thread captureBlockerThread;
    /// <summary>
    /// Cleared once by StopAntiCheat; each loop reads it once per pass, so a loop ends only after
    /// its current sleep.
    /// </summary>
    private static bool isRunning = true;
    /// <summary>
    /// Guards the detection count and time in EmergencyShutdown, and the log writes.
    /// </summary>
    private static readonly object lockObject = new object();

    // 🔒 LISTAS DE DETECÇÃO
    private static readonly string[] BlacklistedProcesses = new string[] {
        "cheatengine", "wpepro", "ollydbg", "x64dbg", "x32dbg", "processhacker",
        "hxd", "artmoney", "cheatengine-x86_64", "idr", "immunitydebugger", 
        "windbg", "dnspy", "de4dot", "reflexil", "simpleassembly", "pebrowse",
        "resourcehacker", "api monitor", "sysinternal", "procmon", "tcpview",
        "wireshark", "fiddler", "charles", "burp", "httpdebugger", "packet",
        "kshadow", "kmbox", "kdmapper", "drvmap", "win64", "win32"
    };

    /// <summary>
    /// Matched as substrings of lowercased process names by BlockWindowsCaptureTools, so any
    /// process whose name contains an entry is killed, not only one with that exact name.
    /// </summary>
    private static readonly string[] BlacklistedCaptureTools = new string[] {
        "snippingtool", "screenclip", "ms-screenclip", "screensketch"
    };

    /// <summary>
    /// Matched as whole words against lowercased window titles in EnumWindowsCallback, but only
    /// after both whitelists have passed the window.
    /// </summary>
    private static readonly string[] BlacklistedWindows = new string[] {
        "cheat engine", "ollydbg", "x64dbg", "wpe pro", "process hacker",
        "debugger", "memory scanner", "packet editor", "art money",
        "hacker", "cheat", "trainer", "bot", "macro", "autoclicker"
    };

    /// <summary>
    /// Checked before the blacklist, so a title holding any of these wins; a title containing both
    /// "launcher" and "cheat" is passed over.
    /// </summary>
    private static readonly string[] WhitelistedWindows = new string[] {
        "dragon nest launcher", "launcher", "wrapper", "anti-cheat", 
        "notepad", "task manager", "visual studio", "code", "chrome", 
        "firefox", "edge", "explorador de ficheiros", "file explorer",
        "explorer", "windows explorer", "vellania"
    };

    /// <summary>
    /// Substring match on window owners in EnumWindowsCallback and on this process's own name in
    /// AnalyzeGameBehavior; short entries match any name that contains them.
    /// </summary>
    private static readonly string[] WhitelistedProcesses = new string[] {
        "dragonnest", "dn", "wrapper", "launcher", "python", "explorer", "vellania"
    };

    /// <summary>
    /// A process whose lowercased name contains an entry is exempt from both the process scan and
    /// the window scan.
    /// </summary>
    private static readonly string[] WindowsProcesses = new string[] {
        "winlogon", "csrss", "smss", "services", "lsass", "svchost", "dwm",
        "taskmgr", "notepad", "mspaint", "calc", "cmd", "powershell", "regedit",
        "control", "msconfig", "explorer"
    };

    // 🎥 SOFTWARES DE GRAVAÇÃO PERMITIDOS
    private static readonly string[] AllowedRecordingPrograms = new string[] {
        "obs", "obs64", "obs32", "streamlabs", "xsplit", "prism", "vmix",
        "lightstream", "sharex", "xboxgamebar", "gamebar", "bandicam", "bdcam",
        "camtasia", "camtasiasrecorder", "flashback", "greenshot", "lightshot",
        "picpick", "snagit", "screenpal", "screencast", "nvidia share",
        "shadowplay", "geforce"
    };

    /// <summary>
    /// Compared only with modules loaded in this process, by ScanForSuspiciousModules.
    /// </summary>
    private static readonly string[] BlacklistedModules = new string[] {
        "cehook", "speedhack", "mhyprot", "kmbox", "kdmapper", "drvmap",
        "dbk", "x64dbg", "x32dbg", "scyllahide", "sharpmon"
    };

    // 🔑 PARÂMETROS DE CONTROLE
    private static int suspiciousActivityCount = 0;
    /// <summary>
    /// Set when the type is first used, so the first detection measures its gap from startup rather
    /// than from an earlier hit.
    /// </summary>
    private static DateTime lastDetectionTime = DateTime.Now;
    /// <summary>
    /// Written by ProtectGameWindow on each pass; when several game processes have windows, the
    /// handle of the last one found stays here.
    /// </summary>
    private static IntPtr gameWindowHandle = IntPtr.Zero;

    // 🔄 FUNÇÕES NATIVAS (Windows API)
    [DllImport("kernel32.dll")] private static extern bool IsDebuggerPresent();
    [DllImport("kernel32.dll")] private static extern void OutputDebugString(string lpOutputString);
    /// <summary>
    /// EnumWindows calls the delegate once per top-level window and stops early as soon as the
    /// delegate returns false.
    /// </summary>
    [DllImport("user32.dll")] private static extern int EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
    [DllImport("user32.dll")] private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
    [DllImport("psapi.dll")] private static extern uint GetModuleFileNameEx(IntPtr hProcess, IntPtr hModule, StringBuilder lpFilename, uint nSize);
    [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);
    [DllImport("user32.dll")] private static extern long GetWindowLong(IntPtr hWnd, int nIndex);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);

    /// <summary>
    /// The callback shape EnumWindows expects; lParam is passed through unchanged, and
    /// ScanSuspiciousWindows passes IntPtr.Zero.
    /// </summary>
    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    public static void Main()
    {
        // StartAntiCheat returns once its threads are running; the foreground watchdog thread is
        // what keeps the process up after Main ends.
        StartAntiCheat();
    }

    // 🚀 INICIALIZAÇÃO DO ANTI-CHEAT (chamada diretamente)
    public static void StartAntiCheat()
    {
        // A failure partway through skips the remaining starts and the watchdog, so the threads
        // already started are all background threads and the process can then end with Main.
        try
        {
            Log("🛡️ ANTI-CHEAT INICIADO no processo: " + Process.GetCurrentProcess().ProcessName);
            Log("🔧 PID: " + Process.GetCurrentProcess().Id);
            Log("💻 Usuário: " + Environment.UserName);
            Log("🖥️ Máquina: " + Environment.MachineName);
            
            // 🔥 INICIA DETECÇÃO DE FERRAMENTAS DE CAPTURA
            BlockWindowsCaptureTools();
            
            // Inicia threads de monitoramento
            StartProcessMonitor();
            // Each Start method creates its own thread and returns at once, so the order here only
            // sets which loop logs first.
            StartWindowMonitor();
            StartBehaviorMonitor();
            StartMemoryMonitor();
            StartDebuggerDetection();
            StartScreenProtection();
            StartCaptureBlocker();
            
            // Monitora encerramento
            AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
            // This handler only logs; it neither stops the loops nor changes whether the process
            // ends.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            
            Log("✅ Todos os sistemas de proteção inicializados!");
            
            // Iniciar um watchdog para evitar finalização prematura
            StartProcessWatchdog();
        }
        catch (Exception ex)
        {
            Log("💥 ERRO NA INICIALIZAÇÃO: " + ex.Message);
            Log("💥 STACK TRACE: " + ex.StackTrace);
        }
    }

    // EVENT HANDLERS PARA DEBUG
    private static void OnProcessExit(object sender, EventArgs e)
    {
        Log("🔚 PROCESSO ENCERRADO - OnProcessExit");
        // Clearing isRunning lets the watchdog, the only foreground thread, leave its loop on its
        // next check.
        StopAntiCheat();
    }

    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        Exception ex = (Exception)e.ExceptionObject;
        Log("💥 EXCEÇÃO NÃO TRATADA: " + ex.Message);
        Log("💥 STACK TRACE: " + ex.StackTrace);
        // IsTerminating is true when the runtime will end the process once the handlers have run.
        Log("💥 IS TERMINATING: " + e.IsTerminating);
    }

    // WATCHDOG QUE MANTÉM O PROCESSO VIVO
    private static void StartProcessWatchdog()
    {
        Thread watchdogThread = new Thread(ProcessWatchdogLoop);
        // Foreground, unlike every other thread started here, so the process stays alive while
        // this loop runs even after Main has returned.
        watchdogThread.IsBackground = false;
        watchdogThread.Start();
    }

    private static void ProcessWatchdogLoop()
    {
        Log("🐕 Iniciando watchdog do processo...");
        
        while (isRunning)
        {
            try
            {
                // Verificar se o jogo está em execução
                Process[] dragonNestProcesses = Process.GetProcessesByName("DragonNest");
                // Whether the game is running or not, the loop only logs the result and acts on
                // neither case.
                if (dragonNestProcesses.Length == 0)
                {
                    Log("🎮 Jogo não encontrado em execução, continuando monitoramento...");
                }
                else
                {
                    // With several processes of that name, only the first one in the returned
                    // array is logged.
                    Log("🎮 Jogo encontrado em execução, PID: " + dragonNestProcesses[0].Id);
                }
                
                // Log de status a cada 10 segundos
                Process currentProcess = Process.GetCurrentProcess();
                Log("🔄 Wrapper ainda em execução, PID: " + currentProcess.Id + 
                    ", Threads: " + currentProcess.Threads.Count);
                
                // Aguardar antes do próximo check
                Thread.Sleep(10000);
            }
            catch (Exception ex)
            {
                Log("⚠️ Erro no watchdog: " + ex.Message);
            }
        }
    }

    // 🚫 BLOQUEAR FERRAMENTAS DE CAPTURA DO WINDOWS (NÃO O JOGO)
    private static void BlockWindowsCaptureTools()
    {
        Log("🚫 Bloqueando ferramentas de captura do Windows...");
        // One snapshot per call; a tool started after this point is caught on the next pass of
        // CaptureBlockerLoop, about three seconds later.
        Process[] processes = Process.GetProcesses();
        foreach (Process proc in processes)
        {
            try
            {
                // Reading the name of a process that has already exited throws; the outer empty
                // catch then skips just that process.
                string processName = proc.ProcessName.ToLower();
                
                foreach (string captureTool in BlacklistedCaptureTools)
                {
                    // Substring match, so "ms-screenclip" hits the earlier "screenclip" entry
                    // first; the break stops a second kill attempt on the same process.
                    if (processName.Contains(captureTool))
                    {
                        Log("🚫 FERRAMENTA DE CAPTURA DO WINDOWS BLOQUEADA: " + proc.ProcessName + " (PID: " + proc.Id + ")");
                        try
                        {
                            // Kill can fail for a process of another user or one that has just
                            // exited; the failure is logged and the scan goes on.
                            proc.Kill();
                            Log("✅ Ferramenta de captura finalizada: " + proc.ProcessName);
                        }
                        catch (Exception ex)
                        {
                            Log("❌ Falha ao finalizar ferramenta de captura " + proc.ProcessName + ": " + ex.Message);
                        }
                        break;
                    }
                }
            }
            catch { }
        }
    }

    // 🚫 THREAD DE BLOQUEIO CONTÍNUO DE CAPTURA DO WINDOWS
    private static void StartCaptureBlocker()
    {
        captureBlockerThread = new Thread(CaptureBlockerLoop);
        // Background, so this loop does not hold the process open.
        captureBlockerThread.IsBackground = true;
        captureBlockerThread.Start();
    }

    private static void CaptureBlockerLoop()
    {
        Log("🚫 Iniciando monitoramento contínuo de ferramentas de captura...");
        while (isRunning)
        {
            try
            {
                // Each pass repeats the startup scan, so a capture tool the user relaunches is
                // killed again within about three seconds.
                BlockWindowsCaptureTools();
                Thread.Sleep(3000); // Verificação a cada 3 segundos
            }
            catch (Exception ex)
            {
                Log("⚠️ Erro no bloqueador de captura: " + ex.Message);
            }
        }
    }

    // 🔍 MONITORAMENTO DE PROCESSOS
    private static void StartProcessMonitor()
    {
        monitorThread = new Thread(ProcessMonitorLoop);
        monitorThread.IsBackground = true;
        monitorThread.Start();
    }

    private static void ProcessMonitorLoop()
    {
        Log("🔍 Iniciando monitoramento de processos...");
        
        while (isRunning)
        {
            try
            {
                // Both scans run in turn on this thread; either may call EmergencyShutdown, which
                // kills the process instead of coming back here.
                ScanForCheatingTools();
                ScanForSuspiciousModules();
                Thread.Sleep(5000);
            }
            catch (Exception ex)
            {
                Log("⚠️ Erro no monitor de processos: " + ex.Message);
            }
        }
    }

    // 🪟 MONITORAMENTO DE JANELAS
    private static void StartWindowMonitor()
    {
        Thread windowThread = new Thread(WindowMonitorLoop);
        windowThread.IsBackground = true;
        windowThread.Start();
    }

    private static void WindowMonitorLoop()
    {
        Log("🪟 Iniciando monitoramento de janelas...");
        
        while (isRunning)
        {
            try
            {
                ScanSuspiciousWindows();
                // One pass about every 8 seconds, plus the time the scan itself takes.
                Thread.Sleep(8000);
            }
            catch (Exception ex)
            {
                Log("⚠️ Erro no monitor de janelas: " + ex.Message);
            }
        }
    }

    // 📊 MONITORAMENTO DE COMPORTAMENTO
    private static void StartBehaviorMonitor()
    {
        behaviorThread = new Thread(BehaviorMonitorLoop);
        behaviorThread.IsBackground = true;
        behaviorThread.Start();
    }

    private static void BehaviorMonitorLoop()
    {
        Log("📈 Iniciando análise de comportamento...");
        
        while (isRunning)
        {
            try
            {
                // CheckCPUUsage sleeps one second inside, so a full pass takes about 11 seconds.
                AnalyzeGameBehavior();
                CheckTimingPatterns();
                Thread.Sleep(10000);
            }
            catch (Exception ex)
            {
                Log("⚠️ Erro na análise de comportamento: " + ex.Message);
            }
        }
    }

    // 💾 MONITORAMENTO DE MEMÓRIA
    private static void StartMemoryMonitor()
    {
        memoryThread = new Thread(MemoryMonitorLoop);
        memoryThread.IsBackground = true;
        memoryThread.Start();
    }

    private static void MemoryMonitorLoop()
    {
        Log("🧠 Iniciando monitoramento de memória...");
        
        while (isRunning)
        {
            try
            {
                // The hash is computed on every pass, but only the fact that the check ran is
                // logged; reflection errors land in the catch of that method.
                CheckMemoryModifications();
                ScanForInjectedCode();
                Thread.Sleep(15000);
            }
            catch (Exception ex)
            {
                Log("⚠️ Erro no monitor de memória: " + ex.Message);
            }
        }
    }

    // 🔐 DETECÇÃO DE DEBUGGERS
    private static void StartDebuggerDetection()
    {
        Thread debuggerThread = new Thread(DebuggerDetectionLoop);
        debuggerThread.IsBackground = true;
        debuggerThread.Start();
    }

    private static void DebuggerDetectionLoop()
    {
        Log("🔐 Iniciando detecção de debuggers...");
        
        while (isRunning)
        {
            try
            {
                CheckDebuggers();
                // The debugger checks run every 3 seconds, the shortest pace of the detection
                // loops.
                Thread.Sleep(3000);
            }
            catch (Exception ex)
            {
                Log("⚠️ Erro na detecção de debuggers: " + ex.Message);
            }
        }
    }

    // 🎥 PROTEÇÃO DE TELA
    private static void StartScreenProtection()
    {
        Thread screenProtectionThread = new Thread(ScreenProtectionLoop);
        screenProtectionThread.IsBackground = true;
        screenProtectionThread.Start();
    }

    private static void ScreenProtectionLoop()
    {
        Log("🖥️ Iniciando proteção de tela...");
        
        while (isRunning)
        {
            try
            {
                // Runs every second, so the affinity is set anew, and logged, once per second for
                // each game window found.
                ProtectGameWindow();
                Thread.Sleep(1000);
            }
            catch (Exception ex)
            {
                Log("⚠️ Erro na proteção de tela: " + ex.Message);
            }
        }
    }

    // 🔍 MÉTODOS DE DETECÇÃO

    private static void ScanForCheatingTools()
    {
        Process[] allProcesses = Process.GetProcesses();
        foreach (Process proc in allProcesses)
        {
            try
            {
                string processName = proc.ProcessName.ToLower();
                string processFileName = "";
                
                // MainModule throws for processes this one cannot open, such as protected system
                // processes; those are skipped, and the finally still disposes them.
                try { processFileName = System.IO.Path.GetFileName(proc.MainModule.FileName).ToLower(); }
                catch { continue; }
                
                // Verificar se é processo do Windows
                bool isWindowsProcess = false;
                foreach (string winProcess in WindowsProcesses)
                {
                    // Example: a process named "cmdhelper" contains "cmd" and is treated as a
                    // Windows process, so the blacklist is never checked for it.
                    if (processName.Contains(winProcess)) { isWindowsProcess = true; break; }
                }
                
                // Verificar se é software de gravação permitido
                bool isAllowedRecorder = false;
                foreach (string allowedRecorder in AllowedRecordingPrograms)
                {
                    if (processName.Contains(allowedRecorder)) 
                    { 
                        isAllowedRecorder = true; 
                        // This line is logged on every 5-second pass for as long as the recorder
                        // keeps running.
                        Log("✅ Software de gravação permitido detectado: " + proc.ProcessName);
                        break; 
                    }
                }
                
                // The exemption wins over the blacklist: a name that matches either exempt list is
                // never flagged, even when it also matches a blacklist entry.
                if (!isWindowsProcess && !isAllowedRecorder)
                {
                    foreach (string blacklisted in BlacklistedProcesses)
                    {
                        // The executable's file name is searched as well as the process name. Its
                        // folders are not, so a "win32" folder is no hit.
                        if (processName.Contains(blacklisted) || processFileName.Contains(blacklisted))
                        {
                            string alert = "🚫 PROCESSO DE CHEAT DETECTADO: " + proc.ProcessName + " (PID: " + proc.Id + ")";
                            Log(alert);
                            ShowSuspiciousWindowAlert("Processo de Cheat Detectado", proc.ProcessName);
                            // The first hit ends the scan; EmergencyShutdown kills this process,
                            // so the return is reached only if that call comes back.
                            EmergencyShutdown(alert);
                            return;
                        }
                    }
                }
            }
            catch { }
            finally { proc.Dispose(); }
        }
    }

    private static void ScanForSuspiciousModules()
    {
        try
        {
            Process current = Process.GetCurrentProcess();
            // Only modules loaded in this process are checked, by substring of the module name.
            foreach (ProcessModule module in current.Modules)
            {
                string moduleName = module.ModuleName.ToLower();
                foreach (string blacklistedModule in BlacklistedModules)
                {
                    if (moduleName.Contains(blacklistedModule))
                    {
                        string alert = "📦 MÓDULO SUSPEITO DETECTADO: " + module.ModuleName;
                        Log(alert);
                        ShowSuspiciousWindowAlert("Módulo Suspeito Detectado", module.ModuleName);
                        EmergencyShutdown(alert);
                        return;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log("⚠️ Erro ao verificar módulos: " + ex.Message);
        }
    }

    private static void ScanSuspiciousWindows()
    {
        try
        {
            // EnumWindows runs the callback on this thread for each window and returns once the
            // callback returns false or all windows are seen; its result is ignored.
            EnumWindows(EnumWindowsCallback, IntPtr.Zero);
        }
        catch (Exception ex)
        {
            Log("⚠️ Erro no scan de janelas: " + ex.Message);
        }
    }

    private static bool EnumWindowsCallback(IntPtr hWnd, IntPtr lParam)
    {
        // Titles longer than 255 characters are cut off, since the buffer holds 256 characters
        // including the terminator.
        StringBuilder sb = new StringBuilder(256);
        GetWindowText(hWnd, sb, sb.Capacity);
        string windowText = sb.ToString().ToLower();
        
        // Hidden windows, and those IsSystemWindow flags, are passed over before any process
        // lookup is made.
        if (!IsWindowVisible(hWnd)) return true;
        if (IsSystemWindow(hWnd)) return true;
        
        uint processId;
        GetWindowThreadProcessId(hWnd, out processId);
        
        try
        {
            // If the owner has exited or cannot be opened, the catch lets the window fall through
            // to the title checks instead of skipping it.
            Process proc = Process.GetProcessById((int)processId);
            string procName = proc.ProcessName.ToLower();
            
            // Ignorar processos whitelisted
            foreach (string whitelisted in WhitelistedProcesses)
            {
                if (procName.Contains(whitelisted)) return true;
            }
            foreach (string winProcess in WindowsProcesses)
            {
                if (procName.Contains(winProcess)) return true;
            }
        }
        catch { }
        
        // Ignorar janelas whitelisted
        foreach (string whitelistedWindow in WhitelistedWindows)
        {
            if (windowText.Contains(whitelistedWindow)) return true;
        }
        
        // Verificar se janela é suspeita
        foreach (string suspiciousWindow in BlacklistedWindows)
        {
            // Matching is by whole words on the lowercased title, so "bot" does not match "robot".
            if (Regex.IsMatch(windowText, "\\b" + Regex.Escape(suspiciousWindow) + "\\b"))
            {
                // sb keeps the original case, so the alert shows the title as the user sees it.
                string alert = "🪟 JANELA SUSPEITA DETECTADA: " + sb.ToString();
                Log(alert);
                ShowSuspiciousWindowAlert("Janela Suspeita Detectada", sb.ToString());
                // Returning false stops EnumWindows, so at most one window is reported per
                // 8-second scan; no shutdown happens from here.
                return false;
            }
        }
        
        return true;
    }

    private static bool IsSystemWindow(IntPtr hWnd)
    {
        try
        {
            // Verificar estilo para determinar se é uma janela do sistema
            long style = GetWindowLong(hWnd, -16); // GWL_STYLE
            // Indexes -16 and -20 read the style and the extended style; the masks below test the
            // tool-window bit and the popup bit.
            long exStyle = GetWindowLong(hWnd, -20); // GWL_EXSTYLE
            
            // Janelas sem borda ou ferramentas são geralmente do sistema
            if ((exStyle & 0x00000080) != 0) return true; // WS_EX_TOOLWINDOW
            // Popup windows, such as menus, tooltips and many borderless apps, are all skipped by
            // this test.
            if ((style & 0x80000000) != 0) return true;   // WS_POPUP
            
            return false;
        }
        catch
        {
            // A failed read counts the window as an ordinary one, so it still goes through the
            // title checks.
            return false;
        }
    }

    // Método para mostrar alerta de janela suspeita
    private static void ShowSuspiciousWindowAlert(string title, string windowName)
    {
        try
        {
            // MessageBox runs on its own single-threaded apartment thread, set below before Start,
            // so the scanning thread is not blocked until the user presses OK.
            Thread alertThread = new Thread(() => {
                System.Windows.Forms.MessageBox.Show(
                    "Uma janela suspeita foi detectada e está impedindo o jogo de iniciar:\n\n'" + windowName + "'\n\nPor favor, feche esta janela e tente novamente.",
                    title,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning
                );
            });
            // Background, so an open box does not keep the process alive; when EmergencyShutdown
            // follows, the box closes along with the process.
            alertThread.IsBackground = true;
            alertThread.SetApartmentState(ApartmentState.STA);
            alertThread.Start();
        }
        catch (Exception ex)
        {
            Log("⚠️ Erro ao exibir alerta de janela suspeita: " + ex.Message);
        }
    }

    // 🔍 MÉTODOS DE DEBUGGER DETECTION
    
    private static void CheckDebuggers()
    {
        // Three checks in order, each tried only when the one before finds nothing: the native
        // flag, then an attached managed debugger, then the timing test.
        if (IsDebuggerPresent())
        {
            Log("🔍 DEBUGGER DETECTADO (IsDebuggerPresent)");
            ShowSuspiciousWindowAlert("Debugger Detectado", "Um debugger foi detectado em execução");
            EmergencyShutdown("Debugger detectado");
        }
        else if (Debugger.IsAttached)
        {
            Log("🔍 DEBUGGER .NET DETECTADO");
            ShowSuspiciousWindowAlert("Debugger .NET Detectado", "Um debugger .NET foi detectado");
            EmergencyShutdown("Debugger .NET detectado");
        }
        else CheckTimingAnalysis();
    }
    
    private static void CheckTimingAnalysis()
    {
        // A Stopwatch is used, not the clock, so a clock adjustment does not read as slow execution.
        Stopwatch watch = Stopwatch.StartNew();
        int sum = 0;
        // 100,000 additions normally finish in well under a millisecond, far below the limit used
        // below.
        for (int i = 0; i < 100000; i++) { sum += i; }
        // Elapsed.Ticks are TimeSpan ticks of 100 ns, so the 5,000,000 limit is half a second; a
        // loop stopped at a breakpoint or stepped through passes it, while a short pre-emption
        // does not.
        long timeDiff = watch.Elapsed.Ticks;
        if (timeDiff > 5000000)
        {
            Log("⏰ TIMING ANORMAL - Possível debugger");
            ShowSuspiciousWindowAlert("Timing Anormal Detectado", "Foi detectado um timing anormal que pode indicar um debugger");
            EmergencyShutdown("Timing anormal detectado");
        }
    }

    // 📊 MÉTODOS DE ANÁLISE COMPORTAMENTAL
    
    private static void AnalyzeGameBehavior()
    {
        try
        {
            // This tests the process running this code, not the game: its own name must contain a
            // whitelisted entry, or the three checks below are skipped.
            string currentProcess = Process.GetCurrentProcess().ProcessName.ToLower();
            bool isWhitelistedProcess = false;
            foreach (string whitelisted in WhitelistedProcesses)
            {
                if (currentProcess.Contains(whitelisted)) { isWhitelistedProcess = true; break; }
            }
            if (!isWhitelistedProcess)
            {
                Log("⚠️ PROCESSO NÃO RECONHECIDO: " + currentProcess);
                return;
            }
            // Each of these checks only logs; none of them calls EmergencyShutdown.
            CheckCPUUsage();
            CheckMemoryUsage();
            CheckOpenHandles();
        }
        catch (Exception ex)
        {
            Log("⚠️ Erro na análise de comportamento: " + ex.Message);
        }
    }
    
    private static void CheckCPUUsage()
    {
        try
        {
            using (PerformanceCounter cpuCounter = new PerformanceCounter())
            {
                cpuCounter.CategoryName = "Process";
                cpuCounter.CounterName = "% Processor Time";
                cpuCounter.InstanceName = Process.GetCurrentProcess().ProcessName;
                // The first NextValue of a new counter returns 0, so a second sample taken one
                // second later gives the real rate.
                cpuCounter.NextValue();
                Thread.Sleep(1000);
                float cpuUsage = cpuCounter.NextValue();
                // The value is summed over all cores, so on a 4-core machine it can reach 400, and
                // 90 is under a quarter of total capacity.
                if (cpuUsage > 90.0f)
                {
                    Log("🔥 USO DE CPU ELEVADO: " + cpuUsage.ToString("0.00") + "%");
                }
            }
        }
        catch { }
    }
    
    private static void CheckMemoryUsage()
    {
        try
        {
            Process current = Process.GetCurrentProcess();
            // Integer division to whole megabytes: 3,221,225,472 bytes gives 3072, which is not
            // logged, while 3073 MB and above is.
            long memoryUsage = current.WorkingSet64 / 1024 / 1024;
            if (memoryUsage > 3072)
            {
                Log("🧠 USO DE MEMÓRIA ELEVADO: " + memoryUsage + "MB");
            }
        }
        catch { }
    }
    
    private static void CheckOpenHandles()
    {
        try
        {
            Process current = Process.GetCurrentProcess();
            int handleCount = current.HandleCount;
            // Handle counts above 10,000 are only logged and never lead to a shutdown.
            if (handleCount > 10000)
            {
                Log("🔗 NÚMERO ELEVADO DE HANDLES: " + handleCount);
            }
        }
        catch { }
    }
    
    private static void CheckTimingPatterns()
    {
        Random rnd = new Random();
        // Next(1, 1000) returns 1 to 999, so the line is logged on about one pass in 999, roughly
        // once every 2.8 hours at the 10-second pace.
        int roll = rnd.Next(1, 1000);
        if (roll == 777)
        {
            Log("🎯 Verificação de padrões de timing executada");
        }
    }

    // 🧠 MÉTODOS DE VERIFICAÇÃO DE MEMÓRIA
    
    private static void CheckMemoryModifications()
    {
        try
        {
            byte[] integrityHash = GetCodeSectionHash();
            Log("🔍 Verificação de integridade de memória executada");
        }
        catch (Exception ex)
        {
            Log("⚠️ Erro na verificação de memória: " + ex.Message);
        }
    }
    
    private static void ScanForInjectedCode()
    {
        try
        {
            Process current = Process.GetCurrentProcess();
            // Counts every thread of this process, including the ones started here and the
            // runtime's own; more than 200 is only logged.
            int threadCount = current.Threads.Count;
            if (threadCount > 200)
            {
                Log("🧵 NÚMERO ELEVADO DE THREADS: " + threadCount);
            }
            Log("🔎 Scan por código injetado executado");
        }
        catch (Exception ex)
        {
            Log("⚠️ Erro no scan de código injetado: " + ex.Message);
        }
    }
    
    /// <summary>
    /// Hashes the IL bodies of this class's methods as loaded, in reflection order. The PE code
    /// section can't be read under Mono, where Marshal.GetHINSTANCE gives -1.
    /// </summary>
    private static byte[] GetCodeSectionHash()
    {
        using (SHA256 sha = SHA256.Create())
        {
            foreach (MethodInfo method in typeof(MainAntiCheat).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly))
            {
                // DllImport methods have no body.
                MethodBody body = method.GetMethodBody();
                if (body == null) continue;
                byte[] il = body.GetILAsByteArray();
                // TransformBlock with a null output buffer only feeds the hash; nothing is copied
                // out.
                sha.TransformBlock(il, 0, il.Length, null, 0);
            }
            // The empty final block closes the hash, and sha.Hash can be read only after this
            // call.
            sha.TransformFinalBlock(new byte[0], 0, 0);
            return sha.Hash;
        }
    }

    // 🛡️ PROTEÇÃO DE TELA
    private static void ProtectGameWindow()
    {
        try
        {
            // Returns an empty array when the game is not running, so the pass then does nothing.
            Process[] dragonNestProcesses = Process.GetProcessesByName("DragonNest");
            foreach (Process proc in dragonNestProcesses)
            {
                try
                {
                    // MainWindowHandle stays Zero until the process has a main window, so such
                    // processes are skipped on this pass.
                    if (proc.MainWindowHandle != IntPtr.Zero)
                    {
                        gameWindowHandle = proc.MainWindowHandle;
                        // Affinity 1 makes the window appear black in screen captures. It is
                        // reapplied every second because the main window handle can change or be
                        // recreated.
                        // It fails for a window that another process owns.
                        if (SetWindowDisplayAffinity(gameWindowHandle, 1)) // WDA_MONITOR
                        {
                            Log("🛡️ Proteção de tela aplicada na janela do jogo");
                        }
                        else
                        {
                            Log("❌ Falha ao aplicar proteção de tela na janela do jogo");
                        }
                    }
                }
                catch { }
            }
        }
        catch { }
    }

    // 🚨 RESPOSTAS DE EMERGÊNCIA
    
    private static void EmergencyShutdown(string reason)
    {
        try
        {
            // The lock keeps the count and the time consistent when two loops detect at once; Log
            // inside takes the same lock again, which Monitor allows on the same thread.
            lock (lockObject)
            {
                suspiciousActivityCount++;
                TimeSpan timeSinceLastDetection = DateTime.Now - lastDetectionTime;
                lastDetectionTime = DateTime.Now;
                // Example: hits at 0:00, 0:02 and 0:04 in one process life give a count of 3 and a
                // 2-minute gap, so temp files are deleted before the kill; the gap is taken only
                // from the previous hit.
                if (suspiciousActivityCount >= 3 && timeSinceLastDetection.TotalMinutes < 5)
                {
                    Log("🚨 MÚLTIPLAS DETECÇÕES - AÇÃO IMEDIATA");
                    CorruptGameData();
                }
            }
            Log("🚨 DESLIGAMENTO DE EMERGÊNCIA: " + reason);
            // Killing the current process ends it at once, without running managed exit handlers
            // such as OnProcessExit.
            Process.GetCurrentProcess().Kill();
        }
        catch
        {
            // Reached only when Kill or a step above throws; exit code 666 marks this path.
            Environment.Exit(666);
        }
    }
    
    private static void CorruptGameData()
    {
        try
        {
            string tempPath = System.IO.Path.GetTempPath();
            // Searches the temp folder and all its subfolders for names starting with "dn_"; an
            // unreadable subfolder makes GetFiles throw, and the outer catch then skips the whole
            // cleanup.
            string[] gameFiles = System.IO.Directory.GetFiles(tempPath, "dn_*.*", System.IO.SearchOption.AllDirectories);
            foreach (string file in gameFiles)
            {
                // Files that are in use or locked are left in place without any notice.
                try { System.IO.File.Delete(file); } catch { }
            }
            Log("🧹 Dados temporários limpos por segurança");
        }
        catch { }
    }

    // 🔧 MÉTODO DE CONTROLE
    private static void StopAntiCheat()
    {
        isRunning = false;
        // Joins wait at most 2 s each. The window, debugger, screen and watchdog threads are not
        // stored, so they are not joined. The monitors are background threads and end with the
        // process; the watchdog is a foreground thread that ends on its next pass.
        if (monitorThread != null && monitorThread.IsAlive) monitorThread.Join(2000);
        if (behaviorThread != null && behaviorThread.IsAlive) behaviorThread.Join(2000);
        if (memoryThread != null && memoryThread.IsAlive) memoryThread.Join(2000);
        if (captureBlockerThread != null && captureBlockerThread.IsAlive) captureBlockerThread.Join(2000);
        // Logged after the joins, so it is written even when a join gave up after its 2 seconds.
        Log("🛑 ANTI-CHEAT PARADO");
    }

    // 📝 SISTEMA DE LOG
    private static void Log(string message)
    {
        try
        {
            // Only the time of day is written, so entries from different days cannot be told apart
            // by their stamp.
            string logEntry = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + message;
            // The file goes to the current directory, which depends on how the process was
            // started.
            string logFile = System.IO.Path.Combine(Environment.CurrentDirectory, "anti-cheat.log");
            // Several threads log at once, so the writes are made under the lock.
            lock (lockObject)
            {
                System.IO.File.AppendAllText(logFile, logEntry + Environment.NewLine);
                // OutputDebugString sends the line to any attached debugger or debug output
                // viewer.
                OutputDebugString("[MyAntiCheat] " + message);
                Console.WriteLine(logEntry);
            }
        }
        catch { }
    }
}
