/*
 * Runs a one-window installer. Clicking the button extracts an embedded zip payload into a fresh
 * temp folder and checks its contents. It then installs .NET Framework 4.8 and WebView2 from
 * bundled setups when they are absent, and copies the extension folders and the desktop app into
 * Program Files. Finally it writes shortcuts, a copy of itself as the uninstaller, and an entry in
 * the Windows installed-programs list. All work runs on the UI thread, with SetStatus pumping
 * messages so progress repaints. If any step throws, the prerequisites are repaired once and the
 * whole install restarts. The static Uninstall removes the same folders, shortcuts and registry
 * keys.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.Win32;

internal sealed class InstallerForm : Form {
    private readonly Label _status;
    private readonly ProgressBar _bar;
    private readonly Button _action;
    private readonly CheckBox _run;
    /// <summary>
    /// Set only after every install step succeeds; from then on the button calls Finish instead of
    /// Install.
    /// </summary>
    private bool _installed;
    /// <summary>
    /// Limits the automatic prerequisite repair and restart to one per form instance. It is set
    /// only when a repair actually succeeded.
    /// </summary>
    private bool _repairTried;

    public InstallerForm() {
        Text = "花色宝AI · 插件 + 桌面端安装";
        Width = 470; Height = 280; StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
        BackColor = System.Drawing.Color.FromArgb(16, 16, 20); ForeColor = System.Drawing.Color.White;
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}

        Label title = new Label { Text = "花色宝AI · 插件 + 桌面端", Font = new System.Drawing.Font("Microsoft YaHei", 15, System.Drawing.FontStyle.Bold), ForeColor = System.Drawing.Color.White, Left = 22, Top = 20, Width = 400, Height = 32 };
        Label sub = new Label { Text = "一键安装 · 不需要解压 · 不需要选择路径", ForeColor = System.Drawing.Color.Gray, Left = 24, Top = 56, Width = 410, Height = 22 };
        _status = new Label { Text = "点击“开始安装”", ForeColor = System.Drawing.Color.FromArgb(200,200,205), Left = 24, Top = 96, Width = 410, Height = 22 };
        _bar = new ProgressBar { Left = 24, Top = 122, Width = 405, Height = 8, Style = ProgressBarStyle.Continuous, Minimum = 0, Maximum = 100 };
        _run = new CheckBox { Text = "安装完成后启动花色宝AI", Checked = true, ForeColor = System.Drawing.Color.Gainsboro, Left = 24, Top = 142, Width = 250, Height = 22 };
        _action = new Button { Text = "开始安装", Left = 24, Top = 180, Width = 405, Height = 38, BackColor = System.Drawing.Color.White, ForeColor = System.Drawing.Color.Black, FlatStyle = FlatStyle.Flat, Font = new System.Drawing.Font("Microsoft YaHei", 10, System.Drawing.FontStyle.Bold) };
        // One button serves both phases, so the handler reads _installed at click time rather than
        // being swapped out.
        _action.Click += delegate { if (_installed) Finish(); else Install(); };

        Controls.Add(title); Controls.Add(sub); Controls.Add(_status); Controls.Add(_bar); Controls.Add(_run); Controls.Add(_action);
    }

    private static bool HasNet48() {
        // A missing key, a missing value or any registry error all count as not installed. The
        // Release value is compared numerically after Convert.ToInt32.
        try { using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full")) { object v = k == null ? null : k.GetValue("Release"); return v != null && Convert.ToInt32(v) >= 528040; } } catch { return false; }
    }

    private void EnsureNet48(string temp) {
        // The presence check uses the 4.8 threshold (Release 528040), the runtime the app needs.
        if (HasNet48()) return;
        // The full offline package is preferred when both setups are bundled; the web bootstrapper
        // is the fallback. If neither exists, the install stops before launching anything.
        string web = Path.Combine(temp, "desktop", "bin", "ndp48-web.exe");
        string full = Path.Combine(temp, "desktop", "bin", "NDP48-x86-x64-AllOS-ENU.exe");
        string setup = File.Exists(full) ? full : web;
        if (!File.Exists(setup)) throw new Exception("缺少 .NET Framework 4.8 安装组件，请联网后重试");
        SetStatus("正在安装 .NET Framework 4.8，可能需要 1-3 分钟…", 16);
        try {
            // "/q /norestart" runs the setup silently and suppresses its own reboot. The wait
            // allows 600000 ms, which is ten minutes.
            ProcessStartInfo si = new ProcessStartInfo(setup, "/q /norestart") { UseShellExecute = false, CreateNoWindow = true };
            Process p = Process.Start(si);
            if (p == null || !p.WaitForExit(600000)) throw new Exception(".NET Framework 4.8 安装超时");
            // Exit codes 3010 and 1641 are the standard Windows installer codes for "reboot
            // required" and "reboot started", so they count as success alongside 0.
            if (p.ExitCode != 0 && p.ExitCode != 3010 && p.ExitCode != 1641) throw new Exception(".NET Framework 4.8 安装失败，退出码 " + p.ExitCode);
        } catch (Exception ex) {
            // Timeouts, bad exit codes and start failures are all rewrapped, so the user sees one
            // message with the inner reason appended.
            throw new Exception(".NET Framework 4.8 安装失败，请联系客服。\n" + ex.Message);
        }
    }

    private static bool HasWebView2() {
        // Checks three locations: the machine-wide install under both Program Files trees and the
        // per-user install under local AppData.
        string[] bases = new string[] {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "EdgeWebView", "Application"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "EdgeWebView", "Application"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "EdgeWebView", "Application")
        };
        foreach (string b in bases) {
            try {
                if (!Directory.Exists(b)) continue;
                // Each runtime version lives in its own subfolder, so the runtime is found if any
                // subfolder holds msedgewebview2.exe. An unreadable base folder is skipped, not
                // fatal.
                foreach (string d in Directory.GetDirectories(b)) if (File.Exists(Path.Combine(d, "msedgewebview2.exe"))) return true;
            } catch {}
        }
        return false;
    }

    private void EnsureWebView2(string temp) {
        if (HasWebView2()) return;
        // Below major version 10 the installer refuses instead of running the bundled setup.
        if (Environment.OSVersion.Version.Major < 10) throw new Exception("系统低于 Windows 10，且未检测到 WebView2。当前安装包不会强行下载不兼容的运行时，请使用旧版插件。");
        string setup = Path.Combine(temp, "desktop", "bin", "MicrosoftEdgeWebView2RuntimeInstallerX64.exe");
        string legacy = Path.Combine(temp, "desktop", "bin", "MicrosoftEdgeWebview2Setup.exe");
        string chosen = File.Exists(setup) ? setup : legacy;
        if (!File.Exists(chosen)) throw new Exception("缺少 WebView2 安装组件，请联网后重新安装");
        SetStatus("正在安装 WebView2 运行库，可能需要 1-3 分钟…", 20);
        try {
            ProcessStartInfo si = new ProcessStartInfo(chosen, "/silent /install");
            si.UseShellExecute = false; si.CreateNoWindow = true;
            Process p = Process.Start(si);
            // The exit code is not inspected. Success is judged by the HasWebView2 check after the
            // try block, with a five-minute wait (300000 ms) before timing out.
            if (p == null || !p.WaitForExit(300000)) throw new Exception("WebView2 安装超时");
        } catch (Exception ex) {
            throw new Exception("WebView2 运行库安装失败，请联网后重试。也可手动安装：https://go.microsoft.com/fwlink/p/?LinkId=2124703\n" + ex.Message);
        }
        if (!HasWebView2()) throw new Exception("WebView2 安装后仍未检测到，请联系客服");
    }

    private string DiagnosticText() {
        Version v = Environment.OSVersion.Version;
        long freeMb = 0;
        // Bytes are divided by 1048576 to give whole MB. For example, 5368709120 free bytes
        // reports 5120 MB. If the drive can't be read, 0 is shown.
        try { freeMb = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)).AvailableFreeSpace / 1048576; } catch {}
        return "系统：" + v + (Environment.Is64BitOperatingSystem ? " 64位" : " 32位")
            + "\n.NET 4.8：" + (HasNet48() ? "已安装" : "缺失")
            + "\nWebView2：" + (HasWebView2() ? "已安装" : "缺失")
            + "\n系统盘剩余：" + freeMb + " MB";
    }

    /// <summary>
    /// Returns true only if at least one prerequisite was missing and, after installing, both are
    /// now detected. It returns false when nothing was missing, so an unrelated failure is not
    /// retried.
    /// </summary>
    private bool TryRepairPrerequisites(string temp) {
        bool changed = false;
        try {
            if (!HasNet48()) { SetStatus("检测到缺少 .NET，正在自动补齐…", 16); EnsureNet48(temp); changed = true; }
            if (!HasWebView2()) { SetStatus("检测到缺少 WebView2，正在自动补齐…", 20); EnsureWebView2(temp); changed = true; }
        } catch { return false; }
        return changed && HasNet48() && HasWebView2();
    }

    private void Install() {
        // The button stays disabled for the whole run. Every early return and the failure path
        // re-enable it.
        _action.Enabled = false;
        _bar.Value = 5;
        if (Process.GetProcessesByName("Photoshop").Length > 0) {
            MessageBox.Show("请先完全退出 Photoshop，再安装。", "花色宝AI", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _action.Enabled = true; return;
        }
        // Running copies of the desktop app are killed, each waited on for up to 2 s, so their
        // files can be overwritten by CopyDir below.
        foreach (Process old in Process.GetProcessesByName("EvderexDesktop")) { try { old.Kill(); old.WaitForExit(2000); } catch {} }
        if (!Environment.Is64BitOperatingSystem) { MessageBox.Show("本程序只支持 Windows 10/11 64 位系统。", "花色宝AI", MessageBoxButtons.OK, MessageBoxIcon.Warning); _action.Enabled = true; return; }

        // The "N" format gives 32 hex digits with no dashes, so each run extracts into an empty,
        // unique folder. This matters because ExtractToDirectory throws if a target file already
        // exists.
        string temp = Path.Combine(Path.GetTempPath(), "EvderexAI_install_" + Guid.NewGuid().ToString("N"));
        try {
            SetStatus("正在解包安装文件…", 12);
            Directory.CreateDirectory(temp);
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")) {
                if (s == null) throw new Exception("安装包资源缺失");
                using (ZipArchive zip = new ZipArchive(s, ZipArchiveMode.Read)) zip.ExtractToDirectory(temp);
            }
            string plugin = Path.Combine(temp, "plugin"), bridge = Path.Combine(temp, "cep-bridge"), launcher = Path.Combine(temp, "launcher", "花色宝AI启动器.exe"), desktop = Path.Combine(temp, "desktop");
            // The payload is validated before any system change, so a truncated package fails
            // without touching Program Files.
            if (!File.Exists(Path.Combine(plugin, "index.html"))) throw new Exception("插件文件不完整");
            if (!File.Exists(Path.Combine(desktop, "EvderexDesktop.exe"))) throw new Exception("桌面端文件不完整");
            SetStatus("正在检查 .NET Framework 4.8…", 16); EnsureNet48(temp);
            SetStatus("正在检查 WebView2 运行库…", 18); EnsureWebView2(temp);
            SetStatus("正在复制插件…", 30);
            // Both Common Files trees receive the same copy, wherever Windows puts them.
            string cep = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), @"Adobe\CEP\extensions\"), cep86 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86), @"Adobe\CEP\extensions\");
            // CopyDir overwrites files with the same name but keeps extra files already in the
            // target folder.
            CopyDir(plugin, cep + "com.evderex.ps");
            CopyDir(plugin, cep86 + "com.evderex.ps");
            if (Directory.Exists(bridge)) { CopyDir(bridge, cep + "com.evderex.bridge"); CopyDir(bridge, cep86 + "com.evderex.bridge"); }
            // A per-user copy under roaming AppData is removed, leaving only the machine-wide
            // copies.
            SetStatus("正在清理旧版本…", 48); TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Adobe\CEP\extensions\com.evderex.ps"));
            SetStatus("正在开启 CEP 调试模式…", 64);
            // Writes PlayerDebugMode as the string "1" under the current user for every CSXS
            // version from 6 through 16. A key that can't be created is skipped.
            foreach (int ver in new int[] { 6,7,8,9,10,11,12,13,14,15,16 }) using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Adobe\CSXS." + ver)) if (k != null) k.SetValue("PlayerDebugMode", "1", RegistryValueKind.String);
            SetStatus("正在安装桌面端…", 76);
            string installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"EvderexAI\Desktop");
            CopyDir(desktop, installDir);
            SetStatus("正在安装托盘启动器…", 88);
            string launcherDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "EvderexAI");
            Directory.CreateDirectory(launcherDir);
            // The tray launcher is optional; if the payload has none, nothing is copied and the
            // install still succeeds.
            if (File.Exists(launcher)) File.Copy(launcher, Path.Combine(launcherDir, "花色宝AI启动器.exe"), true);
            string target = Path.Combine(installDir, "EvderexDesktop.exe");
            CreateShortcut(target);
            string uninstaller = Path.Combine(launcherDir, "EvderexAI_Uninstall.exe");
            // The running installer copies itself as the uninstaller. If the copy fails,
            // CreateStartMenuShortcuts leaves out the uninstall shortcut, but the registry entry
            // is still written.
            try { File.Copy(Application.ExecutablePath, uninstaller, true); } catch {}
            CreateStartMenuShortcuts(target, uninstaller);
            CreateUninstallEntry(installDir, uninstaller);
            SetStatus("安装完成，可以启动了。", 100);
            _installed = true;
            _action.Text = "完成"; _action.Enabled = true;
        } catch (Exception ex) {
            // This runs inside the catch, before the finally deletes temp, so the bundled
            // prerequisite setups are still on disk for the repair. After a successful repair, the
            // recursive Install extracts into a new temp folder.
            if (!_repairTried && TryRepairPrerequisites(temp)) {
                _repairTried = true;
                MessageBox.Show("检测到运行环境缺失，已自动补齐。\n现在重新开始安装。", "花色宝AI", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Install();
                return;
            }
            SetStatus("安装失败：" + ex.Message, 0);
            // The diagnostic text re-probes the OS, both runtimes and free system-drive space at
            // the moment of failure.
            MessageBox.Show("安装失败：\n" + ex.Message + "\n\n检测结果：\n" + DiagnosticText() + "\n\n可点击“安装”重试，或联系客服。", "花色宝AI", MessageBoxButtons.OK, MessageBoxIcon.Error);
            _action.Enabled = true;
        } finally { TryDelete(temp); }
    }

    /// <summary>
    /// 卸载 Install 放下的一切。删不掉的文件（比如正在运行的卸载程序自己）留着，和 TryDelete 一样。
    /// </summary>
    internal static void Uninstall() {
        // Both the desktop app and the tray launcher are killed first, so their files are not
        // locked during deletion.
        foreach (string name in new string[] { "EvderexDesktop", "花色宝AI启动器" })
            foreach (Process p in Process.GetProcessesByName(name)) { try { p.Kill(); p.WaitForExit(2000); } catch {} }
        foreach (string ext in new string[] { "com.evderex.ps", "com.evderex.bridge" }) {
            TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), @"Adobe\CEP\extensions\" + ext));
            TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86), @"Adobe\CEP\extensions\" + ext));
        }
        TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"EvderexAI\Desktop"));
        // Only the launcher file is deleted. The EvderexAI folder itself stays, because it also
        // holds the uninstaller.
        try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "EvderexAI", "花色宝AI启动器.exe")); } catch {}
        try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "PS插件花色宝AI桌面版.lnk")); } catch {}
        TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", "花色宝AI"));
        // Passing false makes a missing key a no-op instead of an exception. The same applies to
        // DeleteValue below.
        Registry.LocalMachine.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\EvderexAI Desktop", false);
        // The Run value is removed if present, which stops this name from starting at logon for
        // the current user.
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true)) if (k != null) k.DeleteValue("EvderexAI", false);
    }

    private void Finish() {
        if (_run.Checked) {
            try {
                // The path is rebuilt from Program Files rather than kept from Install, so it must
                // match installDir and the target name used there.
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"EvderexAI\Desktop\EvderexDesktop.exe");
                if (File.Exists(path)) {
                    ProcessStartInfo si = new ProcessStartInfo(path);
                    // The working directory is set to the app's folder so that relative paths
                    // inside the app resolve there.
                    si.WorkingDirectory = Path.GetDirectoryName(path);
                    Process.Start(si);
                }
            } catch {}
        }
        // The form closes whether or not the launch happened or failed.
        Close();
    }

    private void SetStatus(string text, int value) {
        _status.Text = text;
        // Values outside 0..100 leave the bar unchanged instead of throwing, while the text still
        // updates.
        if (value >= 0 && value <= 100) _bar.Value = value;
        // Install runs on the UI thread, so without DoEvents the label and bar would not repaint
        // until the whole install returned.
        Application.DoEvents();
    }

    private static void CopyDir(string src, string dest) {
        Directory.CreateDirectory(dest);
        foreach (string f in Directory.GetFiles(src)) File.Copy(f, Path.Combine(dest, Path.GetFileName(f)), true);
        // Recurses depth-first, recreating each subfolder under dest by its leaf name.
        foreach (string d in Directory.GetDirectories(src)) CopyDir(d, Path.Combine(dest, Path.GetFileName(d)));
    }

    /// <summary>
    /// Used for best-effort cleanup. Locked or missing folders are ignored, and a partial delete
    /// can leave some files behind.
    /// </summary>
    private static void TryDelete(string dir) { try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch {} }

    private static void CreateShortcut(string target) {
        try {
            // Late-bound COM through WScript.Shell via dynamic. Any failure, including a missing
            // ProgID, is swallowed so shortcuts never fail the install.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            dynamic sc = shell.CreateShortcut(Path.Combine(desktop, "PS插件花色宝AI桌面版.lnk"));
            sc.TargetPath = target;
            sc.WorkingDirectory = Path.GetDirectoryName(target);
            // ",0" selects the first icon resource in the target executable.
            sc.IconLocation = target + ",0";
            sc.Save();
        } catch {}
    }

    private static void CreateStartMenuShortcuts(string target, string uninstaller) {
        try {
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            string programsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", "花色宝AI");
            Directory.CreateDirectory(programsDir);
            dynamic appSc = shell.CreateShortcut(Path.Combine(programsDir, "PS插件花色宝AI桌面版.lnk"));
            appSc.TargetPath = target;
            appSc.WorkingDirectory = Path.GetDirectoryName(target);
            appSc.IconLocation = target + ",0";
            appSc.Description = "PS插件花色宝AI桌面版";
            appSc.Save();
            if (File.Exists(uninstaller)) {
                dynamic unSc = shell.CreateShortcut(Path.Combine(programsDir, "卸载花色宝AI桌面版.lnk"));
                unSc.TargetPath = uninstaller;
                // The uninstall shortcut runs the copied installer with --uninstall.
                unSc.Arguments = "--uninstall";
                unSc.WorkingDirectory = Path.GetDirectoryName(uninstaller);
                unSc.IconLocation = target + ",0";
                unSc.Description = "卸载 PS插件花色宝AI桌面版";
                unSc.Save();
            }
        } catch {}
    }

    private static void CreateUninstallEntry(string installDir, string uninstaller) {
        try {
            // This key under HKLM makes the app appear in the Windows installed-programs list.
            // Writing it needs administrator rights, and a failure is swallowed.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\EvderexAI Desktop")) {
                if (key == null) return;
                key.SetValue("DisplayName", "PS插件花色宝AI桌面版", RegistryValueKind.String);
                key.SetValue("DisplayVersion", "1.0.0", RegistryValueKind.String);
                key.SetValue("Publisher", "花色宝AI", RegistryValueKind.String);
                key.SetValue("InstallLocation", installDir, RegistryValueKind.String);
                key.SetValue("DisplayIcon", Path.Combine(installDir, "EvderexDesktop.exe") + ",0", RegistryValueKind.String);
                key.SetValue("UninstallString", "\"" + uninstaller + "\" --uninstall", RegistryValueKind.String);
                key.SetValue("QuietUninstallString", "\"" + uninstaller + "\" --uninstall", RegistryValueKind.String);
                // NoModify and NoRepair set to 1 hide the Modify and Repair options, leaving only
                // Uninstall.
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        } catch {}
    }
}
