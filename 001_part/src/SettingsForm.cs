/*
 * Builds a borderless, draggable settings window whose controls either store choices under the
 * app's registry key in the current user hive or pass them on to the owning MainForm. The
 * constructor fills a Photoshop picker from install folders found under Program Files, preselects
 * the stored path and saves each new pick at once. Static helpers read and write bool, int and
 * string values under that key, and return a caller-supplied default when the key or value is
 * missing or a read fails. Other buttons open or clear the local cache folder, reset the plug-in
 * bridge, or close this form before calling into MainForm.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Windows.Forms;

internal sealed class SettingsForm : Form
{
    /// <summary>
    /// Owner form that receives every toggle, zoom, logout, credit and exit action.
    /// </summary>
    private readonly MainForm _main;
    /// <summary>
    /// Combo box entry whose ToString gives Name for display; Path is the install folder, and an
    /// empty Path stands for automatic selection.
    /// </summary>
    private sealed class PsChoice { public string Name, Path; public override string ToString() { return Name; } }
    private ComboBox psCombo;
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
    public SettingsForm(MainForm main)
    {
        _main = main;
        Text = "花色宝AI · 设置"; AutoScaleMode = AutoScaleMode.None;
        Width = 720; Height = 620; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.None;
        BackColor = Color.FromArgb(48, 48, 48); Icon = Program.AppIcon;
        Panel header = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Color.FromArgb(58, 58, 58) };
        // The form has no system title bar, so releasing mouse capture and sending this message to
        // the form's handle lets Windows move the window as if its caption were dragged.
        header.MouseDown += delegate { ReleaseCapture(); SendMessage(Handle, 0xA1, 0x2, 0); };
        Controls.Add(header);
        Label heading = new Label { Text = "设置", Left = 18, Top = 9, Width = 120, Height = 30, ForeColor = Color.White, Font = new Font("Microsoft YaHei", 9.5f, FontStyle.Bold), BackColor = Color.Transparent };
        // The heading covers part of the header and would otherwise take the press, so it gets the
        // same drag handling.
        heading.MouseDown += delegate { ReleaseCapture(); SendMessage(Handle, 0xA1, 0x2, 0); };
        header.Controls.Add(heading);
        // Width was already set to 720, so the button sits at x = 682, near the header's right
        // edge.
        Button close = new Button { Text = "×", Left = Width - 38, Top = 9, Width = 30, Height = 26, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(58, 58, 58), ForeColor = Color.Gainsboro };
        close.FlatAppearance.BorderSize = 0;
        close.Click += delegate { Close(); };
        header.Controls.Add(close);
        Controls.Add(new Label { Text = "花色宝AI 桌面版\r\n账号：网页右上角\r\nUID：登录后显示\r\n\r\n桌面版与网页、PS 插件共用账号、积分和作品。", Left = 24, Top = 58, Width = 330, Height = 100, ForeColor = Color.FromArgb(205,205,215), Font = new Font("Microsoft YaHei", 8.5f), BackColor = Color.Transparent });
        Controls.Add(new Label { Text = "缓存：LocalAppData\\EvderexAI", Left = 24, Top = 170, Width = 330, Height = 30, ForeColor = Color.FromArgb(130,130,145), Font = new Font("Microsoft YaHei", 8f), BackColor = Color.Transparent });
        Controls.Add(new Label { Text = "Photoshop 版本 / 路径", Left = 24, Top = 232, Width = 330, Height = 28, ForeColor = Color.FromArgb(190,190,202), Font = new Font("Microsoft YaHei", 9f), BackColor = Color.Transparent });
        psCombo = new ComboBox { Left = 24, Top = 264, Width = 300, Height = 28, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(45,45,45), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        // Index 0 is the automatic entry with an empty Path; detected installs follow in the order
        // FindPhotoshopPaths returns them.
        psCombo.Items.Add(new PsChoice { Name = "自动选择（当前活动 Photoshop）", Path = "" });
        foreach (string p in FindPhotoshopPaths()) psCombo.Items.Add(new PsChoice { Name = PsShortName(p), Path = p });
        string savedPs = ReadPsPath();
        // Selects the entry whose Path equals the stored one. With nothing stored, ReadPsPath
        // returns "", which matches the automatic entry; a stored folder that is no longer
        // detected matches nothing and leaves the index at -1.
        for (int i = 0; i < psCombo.Items.Count; i++) if (((PsChoice)psCombo.Items[i]).Path == savedPs) psCombo.SelectedIndex = i;
        if (psCombo.SelectedIndex < 0) psCombo.SelectedIndex = 0;
        // The handler is added only after the initial selection, so preselecting does not write
        // the path back. Each later pick, including the automatic one, overwrites the stored path
        // at once.
        psCombo.SelectedIndexChanged += delegate
        {
            PsChoice selected = psCombo.SelectedItem as PsChoice;
            if (selected != null) SavePsPath(selected.Path);
        };
        Controls.Add(psCombo);
        Button launch = SettingsButton("启动所选版本", 24, 300, 300);
        launch.Click += delegate
        {
            PsChoice selected = psCombo.SelectedItem as PsChoice;
            string path = selected == null ? "" : selected.Path;
            // The automatic entry has an empty Path, so the stored path is tried instead. Nothing
            // starts unless the folder holds Photoshop.exe.
            if (string.IsNullOrEmpty(path)) path = ReadPsPath();
            if (!string.IsNullOrEmpty(path) && File.Exists(Path.Combine(path, "Photoshop.exe"))) Process.Start(new ProcessStartInfo(Path.Combine(path, "Photoshop.exe")) { UseShellExecute = true });
        };
        Controls.Add(launch);
        Button openDir = SettingsButton("打开目录", 24, 190, 150);
        // The cache folder is created first so Explorer has a folder to open; any failure is
        // ignored.
        openDir.Click += delegate { try { string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvderexAI"); Directory.CreateDirectory(dir); Process.Start("explorer.exe", dir); } catch { } };
        Controls.Add(openDir);
        Button clearCache = SettingsButton("清除缓存", 180, 190, 150);
        // Deletes only the top-level files in ps_cache and leaves subfolders. A file that cannot
        // be deleted is skipped, and the success message appears even when the folder does not
        // exist.
        clearCache.Click += delegate { try { string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvderexAI", "ps_cache"); if (Directory.Exists(dir)) foreach (string file in Directory.GetFiles(dir)) { try { File.Delete(file); } catch { } } MessageBox.Show("图片缓存已清理。历史作品会按需重新下载。", "缓存", MessageBoxButtons.OK, MessageBoxIcon.Information); } catch (Exception ex) { MessageBox.Show("清理失败：" + ex.Message, "缓存", MessageBoxButtons.OK, MessageBoxIcon.Warning); } };
        Controls.Add(clearCache);
        Button repair = SettingsButton("一键修复 PS 连接", 24, 344, 300);
        repair.Click += delegate
        {
            try
            {
                string bridgeFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvderexAI", "cep_bridge.json");
                // A missing bridge file is not an error; only an existing one is deleted.
                if (File.Exists(bridgeFile)) File.Delete(bridgeFile);
                // For each version from 6 through 16, the CSXS key is created if absent and
                // PlayerDebugMode is set to the string "1". The finally block disposes the key
                // even if SetValue throws, and any exception skips the remaining steps and shows
                // the failure message.
                foreach (int ver in new int[] { 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 })
                {
                    RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Adobe\\CSXS." + ver);
                    try { if (key != null) key.SetValue("PlayerDebugMode", "1", RegistryValueKind.String); }
                    finally { if (key != null) key.Dispose(); }
                }
                // Unlike the launch button, this falls back to the stored path only when no
                // PsChoice is selected. The automatic entry yields "", which leads to the
                // close-and-reopen message instead of a launch.
                string path = psCombo.SelectedItem is PsChoice ? ((PsChoice)psCombo.SelectedItem).Path : ReadPsPath();
                if (string.IsNullOrEmpty(path) || !File.Exists(Path.Combine(path, "Photoshop.exe")))
                    MessageBox.Show("已清理桥缓存。请先关闭 Photoshop，再重新打开，然后重启桌面版。", "一键修复", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                {
                    // The message box blocks, so Photoshop starts only after the user dismisses
                    // it.
                    MessageBox.Show("已清理桥缓存。现在启动所选 Photoshop，等它完全启动后，再重启桌面版。", "一键修复", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Process.Start(new ProcessStartInfo(Path.Combine(path, "Photoshop.exe")) { UseShellExecute = true });
                }
            }
            catch (Exception ex) { MessageBox.Show("修复失败：" + ex.Message, "一键修复", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        };
        Controls.Add(repair);
        Button logout = SettingsButton("退出登录", 24, 388, 300);
        // The form is closed before MainForm is asked to log out; the credit and exit buttons use
        // the same close-then-call order.
        logout.Click += delegate { Close(); _main.Logout(); };
        Controls.Add(logout);

        // The initial state is read from the registry with a default of true. Changes are passed
        // to MainForm and are not written by this form.
        CheckBox barToggle = new CheckBox { Text = "显示悬浮条", Left = 380, Top = 80, Width = 300, Height = 26, Checked = ReadBool("BarVisible", true), ForeColor = Color.FromArgb(210,210,220), BackColor = Color.Transparent };
        barToggle.CheckedChanged += delegate { _main.SetBarVisible(barToggle.Checked); };
        Controls.Add(barToggle);
        CheckBox notifyToggle = new CheckBox { Text = "生成/处理完成后通知", Left = 380, Top = 112, Width = 300, Height = 26, Checked = ReadBool("NotifyEnabled", true), ForeColor = Color.FromArgb(210,210,220), BackColor = Color.Transparent };
        notifyToggle.CheckedChanged += delegate { _main.SetNotifications(notifyToggle.Checked); };
        Controls.Add(notifyToggle);
        Controls.Add(new Label { Text = "界面大小", Left = 380, Top = 150, Width = 120, Height = 24, ForeColor = Color.FromArgb(205,205,215), BackColor = Color.Transparent, Font = new Font("Microsoft YaHei", 8.5f) });
        // Zoom levels are passed as 0 for small, 1 for standard and 2 for large.
        Button small = SettingsButton("小", 380, 176, 90); small.Click += delegate { _main.SetZoom(0); }; Controls.Add(small);
        Button normal = SettingsButton("标准", 480, 176, 90); normal.Click += delegate { _main.SetZoom(1); }; Controls.Add(normal);
        Button large = SettingsButton("大", 580, 176, 90); large.Click += delegate { _main.SetZoom(2); }; Controls.Add(large);
        Controls.Add(new Label { Text = "图层名", Left = 380, Top = 226, Width = 80, Height = 24, ForeColor = Color.FromArgb(190,190,202), BackColor = Color.Transparent, Font = new Font("Microsoft YaHei", 9f) });
        TextBox layerBox = new TextBox { Left = 464, Top = 222, Width = 136, Height = 26, Text = ReadString("LayerName", ""), BackColor = Color.FromArgb(45,45,45), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
        Controls.Add(layerBox);
        // The trimmed text is sent only when Save is clicked, and an empty name is passed on as
        // is.
        Button saveLayer = SettingsButton("保存", 606, 222, 84); saveLayer.Click += delegate { _main.SetLayerName(layerBox.Text.Trim()); }; Controls.Add(saveLayer);
        Controls.Add(new Label { Text = "透明度", Left = 380, Top = 276, Width = 80, Height = 24, ForeColor = Color.FromArgb(190,190,202), BackColor = Color.Transparent, Font = new Font("Microsoft YaHei", 9f) });
        // Object initializers run in written order, so Minimum and Maximum are set before Value.
        // The stored opacity is clamped to 40–100 because TrackBar rejects out-of-range values: a
        // stored 20 becomes 40, and 150 becomes 100.
        TrackBar opTrack = new TrackBar { Left = 480, Top = 266, Width = 200, Height = 38, Minimum = 40, Maximum = 100, Value = Math.Max(40, Math.Min(100, ReadInt("BarOpacity", 100))), TickStyle = TickStyle.None };
        // Scroll fires on user interaction, so the Value set at construction is not sent to
        // MainForm.
        opTrack.Scroll += delegate { _main.SetBarOpacity(opTrack.Value); };
        Controls.Add(opTrack);
        CheckBox wmToggle = new CheckBox { Text = "生成图片水印", Left = 380, Top = 320, Width = 300, Height = 26, Checked = ReadBool("Watermark", true), ForeColor = Color.FromArgb(220,220,228), BackColor = Color.Transparent };
        wmToggle.CheckedChanged += delegate { _main.SetWatermark(wmToggle.Checked); };
        Controls.Add(wmToggle);
        Button credit = SettingsButton("积分 / 会员套餐", 24, 436, 300); credit.Click += delegate { Close(); _main.OpenCredit(); }; Controls.Add(credit);

        Button bottomClose = SettingsButton("关闭", 24, 520, 150); bottomClose.Click += delegate { Close(); };
        Controls.Add(bottomClose);
        Button exit = SettingsButton("退出桌面版", 180, 520, 150);
        exit.Click += delegate { Close(); _main.ExitApp(); };
        Controls.Add(exit);
    }

    /// <summary>
    /// Returns the stored Photoshop folder, or "" when the key or value is missing or the read
    /// throws.
    /// </summary>
    internal static string ReadPsPath()
    {
        try { using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\EvderexAI")) return key == null ? "" : Convert.ToString(key.GetValue("PSPath") ?? ""); }
        catch { return ""; }
    }

    /// <summary>
    /// Any nonzero stored number reads as true. A missing key or value, or one that Convert.ToInt32
    /// cannot convert, returns fallback.
    /// </summary>
    internal static bool ReadBool(string name, bool fallback)
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\EvderexAI"))
            {
                if (key == null) return fallback;
                object value = key.GetValue(name);
                return value == null ? fallback : Convert.ToInt32(value) != 0;
            }
        }
        catch { return fallback; }
    }

    /// <summary>
    /// CreateSubKey makes the app key if needed. True is stored as DWORD 1 and false as 0, which
    /// ReadBool reads back; errors are swallowed.
    /// </summary>
    internal static void SaveBool(string name, bool value)
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\EvderexAI"))
                if (key != null) key.SetValue(name, value ? 1 : 0, RegistryValueKind.DWord);
        }
        catch { }
    }

    /// <summary>
    /// Uses the same lookup as ReadBool but returns the converted number without a range check; the
    /// opacity slider clamps its own value.
    /// </summary>
    internal static int ReadInt(string name, int fallback)
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\EvderexAI"))
            {
                if (key == null) return fallback;
                object value = key.GetValue(name);
                return value == null ? fallback : Convert.ToInt32(value);
            }
        }
        catch { return fallback; }
    }

    internal static void SaveInt(string name, int value)
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\EvderexAI"))
                if (key != null) key.SetValue(name, value, RegistryValueKind.DWord);
        }
        catch { }
    }

    /// <summary>
    /// Any stored value type is turned into text with Convert.ToString; a missing key or value
    /// returns fallback.
    /// </summary>
    internal static string ReadString(string name, string fallback)
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\EvderexAI"))
            {
                if (key == null) return fallback;
                object value = key.GetValue(name);
                return value == null ? fallback : Convert.ToString(value);
            }
        }
        catch { return fallback; }
    }

    /// <summary>
    /// A null value is written as an empty string, so it reads back as "" rather than as the
    /// fallback.
    /// </summary>
    internal static void SaveString(string name, string value)
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\EvderexAI"))
                if (key != null) key.SetValue(name, value ?? "", RegistryValueKind.String);
        }
        catch { }
    }

    /// <summary>
    /// Writes under the PSPath name that ReadPsPath reads; the automatic entry stores "" and so
    /// clears the choice.
    /// </summary>
    private static void SavePsPath(string path)
    {
        try { using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\EvderexAI")) if (key != null) key.SetValue("PSPath", path ?? "", RegistryValueKind.String); }
        catch { }
    }

    /// <summary>
    /// Scans the Adobe folder under both Program Files roots for subfolders named "Adobe
    /// Photoshop*" that contain Photoshop.exe. A root that is missing or unreadable is skipped, and
    /// list.Contains drops duplicates, which appear when both roots resolve to the same folder.
    /// </summary>
    internal static string[] FindPhotoshopPaths()
    {
        List<string> list = new List<string>();
        string[] roots = new string[] {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) };
        foreach (string root in roots)
        {
            try
            {
                string adobe = Path.Combine(root, "Adobe");
                if (!Directory.Exists(adobe)) continue;
                foreach (string dir in Directory.GetDirectories(adobe, "Adobe Photoshop*"))
                    if (File.Exists(Path.Combine(dir, "Photoshop.exe")) && !list.Contains(dir)) list.Add(dir);
            }
            catch { }
        }
        // Comparing b to a gives reverse ordinal, case-insensitive order, so "…\Adobe Photoshop B"
        // comes before "…\Adobe Photoshop A". Whole paths are compared, so the root prefix decides
        // the order before the folder name does.
        list.Sort(delegate(string a, string b) { return string.Compare(b, a, StringComparison.OrdinalIgnoreCase); });
        return list.ToArray();
    }

    /// <summary>
    /// Removes "Adobe Photoshop" and every "CC" from the folder name and trims it; for example,
    /// "Adobe Photoshop CC Beta" becomes "Photoshop Beta".
    /// </summary>
    private static string PsShortName(string path)
    {
        string name = Path.GetFileName(path);
        name = name.Replace("Adobe Photoshop", "").Replace("CC", "").Trim();
        return "Photoshop " + name;
    }
    /// <summary>
    /// Gives this form's buttons a shared flat dark style and a fixed height of 36; the caller
    /// supplies the position and width.
    /// </summary>
    private static Button SettingsButton(string text, int x, int y, int w)
    {
        Button b = new Button { Text = text, Left = x, Top = y, Width = w, Height = 36, BackColor = Color.FromArgb(64,64,64), ForeColor = Color.FromArgb(230,230,230), FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei", 9f) };
        b.FlatAppearance.BorderColor = Color.FromArgb(90,90,90);
        return b;
    }
}
