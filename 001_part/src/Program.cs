/*
 * Starts the desktop app. It holds a per-process mutex, kills other processes with the EvmeBex
 * name, sets the taskbar ID and DPI awareness, and then runs MainForm. AppIcon loads one icon
 * lazily and caches it. Log appends timestamped lines to desktop.log in the base directory and
 * ignores write failures.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

static class Program
{
    internal const string AppUrl = "https://app.example/";

    static Mutex _mutex;   // 进程内唯一实例锁：保持到进程退出（不能用 using，否则退出时被释放）

    // Windows 任务栏「固定按钮」必须用的 AppUserModelID。
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SetCurrentProcessExplicitAppUserModelID(string appID);

    // 开启进程级 DPI 感知。
    [DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();

    static Icon _appIcon;

    // 优先读内嵌资源图标，再回退到进程已关联图标，最后用系统默认图标。
    internal static Icon AppIcon {
        get {
            if (_appIcon != null) return _appIcon;
            try {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("EvderexAI.icon.ico")) {
                    // The icon is cloned before the using block disposes the stream-backed
                    // original, so the cached copy stays valid.
                    if (s != null) using (Icon ico = new Icon(s)) _appIcon = (Icon)ico.Clone();
                }
            } catch { }
            if (_appIcon == null) {
                try { _appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            }
            // The last fallback means the getter never returns null.
            if (_appIcon == null) _appIcon = SystemIcons.Application;
            return _appIcon;
        }
    }

    [STAThread]
    static void Main()
    {
        // Per-instance 互斥名：每个进程唯一。
        // 同名残留进程一律清掉。
        bool isNew; _mutex = new Mutex(true, "EvderexAI.Desktop." + Process.GetCurrentProcess().Id, out isNew);
        // The mutex name holds this process's ID, so it does not block a second instance. Removing
        // old instances relies on this name-based kill.
        foreach (Process p in Process.GetProcessesByName("EvmeBex")) {
            // This process is skipped. Each other process gets up to 1.5 s to exit, and kill
            // failures such as access denied are ignored.
            try { if (p.Id == Process.GetCurrentProcess().Id) continue; p.Kill(); p.WaitForExit(1500); } catch { }
        }
        Log("main start");

        // 必须在创建任何窗口（任务栏按钮）之前设好 AppUserModelID，
        // 这样之后「固定到任务栏」拿到的快捷方式永久带这个 ID。
        try { SetCurrentProcessExplicitAppUserModelID("EvderexAI.Desktop.1.7.0"); } catch { }

        // This is called before any window exists, so forms are created under the DPI-aware
        // setting.
        try { SetProcessDPIAware(); } catch { }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // An exception escaping the message loop is logged and shown to the user, and then Main
        // returns and the process ends.
        try { Application.Run(new MainForm()); }
        catch (Exception ex) { Log("fatal: " + ex); MessageBox.Show(ex.ToString(), "花色宝AI 启动失败"); }
    }

    internal static void Log(string s) {
        try {
            string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "desktop.log");
            // Only the time of day is written, and lines are CRLF-terminated.
            File.AppendAllText(p, DateTime.Now.ToString("HH:mm:ss") + " " + s + "\r\n");
        } catch { }
    }
}
