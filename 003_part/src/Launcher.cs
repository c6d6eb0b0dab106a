/*
 * Runs a single-instance tray application that finds, starts or brings forward a Photoshop
 * process. Main takes a named mutex and returns at once if another instance already holds it;
 * otherwise it runs TrayApp as the message loop's context. TrayApp reads an ini file under the
 * roaming application data folder. If that gives no usable executable path, it searches fixed
 * install paths and the uninstall registry keys. It then builds the tray menu and may launch
 * Photoshop straight away. LauncherForm is a small window whose buttons call back into TrayApp,
 * and it hides rather than closes when the user closes it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Program
{
    [STAThread]
    static void Main()
    {
        bool created;
        // The using block keeps the mutex alive for the whole of Application.Run, so the name
        // stays taken until this instance exits; created comes back false when another process
        // owns it.
        using (var mutex = new System.Threading.Mutex(true, "EvderexAI_PS_Launcher", out created))
        {
            if (!created) return;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new TrayApp());
        }
    }
}

internal sealed class TrayApp : ApplicationContext
{
    private readonly NotifyIcon _tray;
    private readonly string _iniPath;
    private string _psPath;
    /// <summary>
    /// Defaults to true, so with no ini file or no autoStartPs line the constructor launches
    /// Photoshop; LoadConfig turns it off only for the exact value "0".
    /// </summary>
    private bool _autoStartPs = true;
    /// <summary>
    /// Created once in the constructor and afterwards only shown or hidden, until Quit disposes it.
    /// </summary>
    private LauncherForm _window;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    public TrayApp()
    {
        _iniPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvderexAI", "launcher.ini");
        LoadConfig();
        // A saved path whose file no longer exists is replaced by a fresh search. The result is
        // not written back, so only ChoosePhotoshop updates the ini. An empty result is treated by
        // OpenPhotoshop as not found.
        if (string.IsNullOrEmpty(_psPath) || !File.Exists(_psPath)) _psPath = FindPhotoshop();

        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("打开 / 显示 花色宝AI", null, delegate { OpenPhotoshop(); });
        menu.Items.Add("显示 / 隐藏 启动器", null, delegate { ToggleWindow(); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("选择 Photoshop 路径…", null, delegate { ChoosePhotoshop(); });
        ToolStripMenuItem startup = new ToolStripMenuItem("开机启动");
        startup.CheckOnClick = true;
        // With CheckOnClick, Checked is flipped before Click runs, so SetStartup receives the new
        // state.
        startup.Checked = IsStartupEnabled();
        startup.Click += delegate { SetStartup(startup.Checked); };
        menu.Items.Add(startup);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("退出", null, delegate { Quit(); });

        Icon icon = null;
        // If the icon cannot be extracted the error is swallowed and the stock application icon is
        // used instead.
        try { icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        _tray = new NotifyIcon();
        _tray.Icon = icon ?? SystemIcons.Application;
        _tray.Text = "花色宝AI · PS插件启动器";
        _tray.Visible = true;
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += delegate { OpenPhotoshop(); };

        // The form is built here but not shown; it only appears through ToggleWindow.
        _window = new LauncherForm(this);
        if (_autoStartPs) OpenPhotoshop();
    }

    public void OpenPhotoshop()
    {
        try
        {
            // Only the first matching process is looked at. If it has no main window handle,
            // control falls through and a new process is started from _psPath.
            Process[] running = Process.GetProcessesByName("Photoshop");
            if (running.Length > 0)
            {
                Process p = running[0];
                if (p.MainWindowHandle != IntPtr.Zero)
                {
                    SetForegroundWindow(p.MainWindowHandle);
                    _tray.ShowBalloonTip(1500, "花色宝AI", "Photoshop 已在运行。若面板未显示，请到 窗口 → 扩展功能。", ToolTipIcon.Info);
                    return;
                }
            }
            if (string.IsNullOrEmpty(_psPath) || !File.Exists(_psPath))
            {
                MessageBox.Show("没有找到 Photoshop，请右键托盘图标选择 Photoshop 路径。", "花色宝AI", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The working directory is set to the executable's own folder rather than the
            // launcher's.
            Process.Start(new ProcessStartInfo(_psPath) { WorkingDirectory = Path.GetDirectoryName(_psPath) });
            _tray.ShowBalloonTip(1800, "花色宝AI", "正在启动 Photoshop，面板会自动打开。", ToolTipIcon.Info);
        }
        catch (Exception ex)
        {
            MessageBox.Show("启动 Photoshop 失败：" + ex.Message, "花色宝AI", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ToggleWindow()
    {
        if (_window.Visible) _window.Hide();
        else { _window.Show(); _window.Activate(); }
    }

    private void ChoosePhotoshop()
    {
        using (OpenFileDialog dlg = new OpenFileDialog())
        {
            dlg.Title = "选择 Photoshop.exe";
            dlg.Filter = "Photoshop|Photoshop.exe|可执行文件|*.exe";
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                // The chosen file is stored and saved immediately, with no check beyond the
                // dialog's filter.
                _psPath = dlg.FileName;
                SaveConfig();
                _tray.ShowBalloonTip(1200, "花色宝AI", "Photoshop 路径已保存。", ToolTipIcon.Info);
            }
        }
    }

    /// <summary>
    /// Hiding the icon before disposing removes it from the notification area. The form is disposed
    /// rather than closed, so OnFormClosing never cancels the shutdown. ExitThread then ends
    /// Application.Run in Main.
    /// </summary>
    private void Quit()
    {
        _tray.Visible = false;
        _tray.Dispose();
        if (_window != null) _window.Dispose();
        ExitThread();
    }

    /// <summary>
    /// Each line is split at its first '='. Lines with no '=' or starting with '=' (eq &lt;= 0) are
    /// skipped, and a later duplicate key overwrites an earlier one. For example, "psPath =
    /// D:\x\Photoshop.exe" yields key psPath and the trimmed path. Any read error leaves the
    /// defaults in place.
    /// </summary>
    private void LoadConfig()
    {
        try
        {
            if (!File.Exists(_iniPath)) return;
            foreach (string l in File.ReadAllLines(_iniPath, Encoding.UTF8))
            {
                int eq = l.IndexOf('=');
                if (eq <= 0) continue;
                string k = l.Substring(0, eq).Trim();
                string v = l.Substring(eq + 1).Trim();
                if (k == "psPath") _psPath = v;
                if (k == "autoStartPs") _autoStartPs = v != "0";
            }
        }
        catch { }
    }

    /// <summary>
    /// Rewrites the whole file with both keys. Errors are ignored, so a failed save only shows up
    /// as a missing path on the next start.
    /// </summary>
    private void SaveConfig()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_iniPath));
            File.WriteAllText(_iniPath, "psPath=" + _psPath + Environment.NewLine + "autoStartPs=" + (_autoStartPs ? "1" : "0"), Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>
    /// The fixed candidate list is checked first, and the first existing file wins. Then the 64-bit
    /// and 32-bit uninstall hives under HKLM are walked in registry order. The first subkey is
    /// taken whose DisplayName contains "Photoshop" ignoring case and whose InstallLocation holds
    /// Photoshop.exe, so registry order, not version, decides. Returns "" when nothing matches.
    /// </summary>
    private static string FindPhotoshop()
    {
        string[] candidates = new string[] {
            @"C:\Program Files\Adobe\Adobe Photoshop 2026\Photoshop.exe",
            @"C:\Program Files\Adobe\Adobe Photoshop 2025\Photoshop.exe",
            @"C:\Program Files\Adobe\Adobe Photoshop 2024\Photoshop.exe",
            @"C:\Program Files\Adobe\Adobe Photoshop 2023\Photoshop.exe",
            @"C:\Program Files\Adobe\Adobe Photoshop 2022\Photoshop.exe",
            @"C:\Program Files\Adobe\Adobe Photoshop 2021\Photoshop.exe",
            @"C:\Program Files\Adobe\Adobe Photoshop 2020\Photoshop.exe",
            @"C:\Program Files\Adobe\Adobe Photoshop CC 2019\Photoshop.exe",
            @"C:\Program Files\Adobe\Adobe Photoshop CC 2018\Photoshop.exe",
            @"D:\anzhuangbao\新建文件夹\Adobe Photoshop CC 2019\Photoshop.exe"
        };
        foreach (string c in candidates) if (File.Exists(c)) return c;
        string[] roots = new string[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" };
        foreach (string root in roots)
        {
            // An exception while reading one hive is swallowed and the search moves on to the next
            // root.
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(root))
                {
                    if (key == null) continue;
                    foreach (string name in key.GetSubKeyNames())
                    {
                        using (RegistryKey sub = key.OpenSubKey(name))
                        {
                            if (sub == null) continue;
                            // Convert.ToString turns a missing value into an empty string, which
                            // then fails the IndexOf test and skips the subkey.
                            string dn = Convert.ToString(sub.GetValue("DisplayName"));
                            if (dn == null || dn.IndexOf("Photoshop", StringComparison.OrdinalIgnoreCase) < 0) continue;
                            string loc = Convert.ToString(sub.GetValue("InstallLocation"));
                            if (string.IsNullOrEmpty(loc)) continue;
                            string exe = Path.Combine(loc, "Photoshop.exe");
                            if (File.Exists(exe)) return exe;
                        }
                    }
                }
            }
            catch { }
        }
        return "";
    }

    private static bool IsStartupEnabled()
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                // Startup counts as enabled whenever the value exists, whatever path it holds.
                return key != null && key.GetValue("EvderexAI") != null;
            }
        }
        catch { return false; }
    }

    private static void SetStartup(bool enabled)
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
            {
                // When the Run key cannot be opened nothing is written, yet the menu item keeps
                // its toggled check.
                if (key == null) return;
                // The path is quoted so that spaces in it survive the command-line parse at logon.
                // With false as its second argument, DeleteValue does not throw when the value is
                // absent.
                if (enabled) key.SetValue("EvderexAI", "\"" + Application.ExecutablePath + "\"");
                else key.DeleteValue("EvderexAI", false);
            }
        }
        catch { }
    }
}

internal sealed class LauncherForm : Form
{
    /// <summary>
    /// Kept so the open button can call OpenPhotoshop on the same TrayApp that owns the tray icon
    /// and the saved path.
    /// </summary>
    private readonly TrayApp _app;
    public LauncherForm(TrayApp app)
    {
        _app = app;
        Text = "花色宝AI 启动器";
        Width = 330;
        Height = 150;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Color.FromArgb(18, 18, 22);
        ForeColor = Color.White;

        Label title = new Label();
        title.Text = "花色宝AI · PS插件";
        title.Font = new Font("Microsoft YaHei", 12, FontStyle.Bold);
        title.ForeColor = Color.White;
        title.Left = 18;
        title.Top = 16;
        title.Width = 280;
        title.Height = 26;

        Label sub = new Label();
        sub.Text = "常驻托盘，可自动启动 Photoshop";
        sub.ForeColor = Color.Gray;
        sub.Left = 18;
        sub.Top = 46;
        sub.Width = 280;
        sub.Height = 20;

        Button open = new Button();
        open.Text = "打开 Photoshop";
        open.Left = 18;
        open.Top = 82;
        open.Width = 140;
        open.Height = 32;
        open.BackColor = Color.White;
        open.ForeColor = Color.Black;
        open.FlatStyle = FlatStyle.Flat;
        open.Click += delegate { _app.OpenPhotoshop(); };

        Button hide = new Button();
        hide.Text = "隐藏到托盘";
        hide.Left = 168;
        hide.Top = 82;
        hide.Width = 140;
        hide.Height = 32;
        hide.BackColor = Color.FromArgb(40, 40, 46);
        hide.ForeColor = Color.White;
        hide.FlatStyle = FlatStyle.Flat;
        // Only hides the form; the tray menu's show/hide item brings it back.
        hide.Click += delegate { this.Hide(); };

        Controls.Add(title);
        Controls.Add(sub);
        Controls.Add(open);
        Controls.Add(hide);
    }

    /// <summary>
    /// Closing from the title bar only hides the window, so it can be shown again from the tray.
    /// Any other close (Windows logoff or shutdown, Application.Exit) goes ahead; TrayApp.Quit
    /// disposes the form instead of closing it.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (e.CloseReason != CloseReason.UserClosing) { base.OnFormClosing(e); return; }
        e.Cancel = true;
        this.Hide();
    }
}
