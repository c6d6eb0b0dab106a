using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class MainForm : Form
{
    // 界面大小：0 小、1 标准、2 大。
    private static readonly double[] ZoomFactors = { 0.8, 1.0, 1.25 };
    private readonly TitleBarForm _bar;
    private readonly WebView2 _web;
    private readonly GradientLabel _caption;
    private readonly NotifyIcon _tray;
    private int _zoom;
    private bool _exiting;

    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

    public MainForm()
    {
        // 无边框：窗口按钮都在悬浮标题栏上。
        Text = "花色宝AI"; Icon = Program.AppIcon; AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None; Width = 1280; Height = 860; StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(40, 40, 40);
        // 上面 112 px 留给悬浮标题栏，网页填满其余客户区。
        Padding = new Padding(0, 112, 0, 0);

        _caption = new GradientLabel { Text = "花色宝AI 正在加载…", Left = 24, Top = 136, Width = 900, Height = 40, Font = new Font("Microsoft YaHei", 14f, FontStyle.Bold) };
        Controls.Add(_caption);
        _web = new WebView2 { Dock = DockStyle.Fill };
        _web.NavigationCompleted += delegate { _caption.Visible = false; PostSettings(); };
        _web.WebMessageReceived += (_, e) => OnWebMessage(e.TryGetWebMessageAsString());
        Controls.Add(_web);
        _caption.BringToFront();
        _zoom = Math.Max(0, Math.Min(2, SettingsForm.ReadInt("Zoom", 1)));
        _web.ZoomFactor = ZoomFactors[_zoom];

        _bar = new TitleBarForm(this);
        _bar.Opacity = Math.Max(40, Math.Min(100, SettingsForm.ReadInt("BarOpacity", 100))) / 100.0;
        Shown += delegate { if (SettingsForm.ReadBool("BarVisible", true)) _bar.Show(this); _bar.Sync(); };
        Move += delegate { _bar.Sync(); };
        Resize += delegate { _bar.Sync(); };
        Activated += delegate { _bar.BringAbove(); };
        Load += delegate { InitWeb(); };

        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("显示花色宝AI", null, delegate { ShowFromTray(); });
        menu.Items.Add("退出", null, delegate { ExitApp(); });
        _tray = new NotifyIcon { Icon = Program.AppIcon, Text = "花色宝AI", Visible = true, ContextMenuStrip = menu };
        _tray.DoubleClick += delegate { ShowFromTray(); };
    }

    private async void InitWeb()
    {
        try
        {
            // 安装目录在 Program Files 下不可写，网页数据放 LocalAppData\EvderexAI（设置里的「缓存」目录）。
            string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvderexAI");
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, dataDir);
            await _web.EnsureCoreWebView2Async(env);
            _web.CoreWebView2.Navigate(Program.AppUrl);
        }
        catch (Exception ex)
        {
            Program.Log("webview init failed: " + ex);
            _caption.Text = "网页组件启动失败：" + ex.Message;
        }
    }

    // 网页消息是纯文本，字段用 '|' 分隔。格式不对或不认识的消息只记日志。
    private void OnWebMessage(string message)
    {
        try
        {
            string[] f = message.Split('|');
            if (f[0] == "account")
            {
                if (f[1] == "1") _bar.SetAccount(true, f[2], f[3], int.Parse(f[4]), f[5] == "1");
                else _bar.SetAccount(false, null, null, 0, false);
            }
            // 脚本是第二个 '|' 之后的全部内容。
            else if (f[0] == "eval") RunEval(f[1], message.Substring(f[0].Length + f[1].Length + 2));
            else if (f[0] == "notify") { if (SettingsForm.ReadBool("NotifyEnabled", true)) _tray.ShowBalloonTip(3000, "花色宝AI", message.Substring(7), ToolTipIcon.Info); }
            else Program.Log("unknown web message: " + message);
        }
        catch (Exception ex) { Program.Log("bad web message: " + message + " " + ex.Message); }
    }

    // Eval 最长会阻塞 125 秒，所以放到 UI 线程之外；返回 null 表示桥不可用。
    private async void RunEval(string id, string script)
    {
        string result = await Task.Run(() => CepBridgeClient.Eval(script));
        PostToPage(result == null ? "evaloff|" + id : "eval|" + id + "|" + result);
    }

    private void PostToPage(string message)
    {
        if (_web.CoreWebView2 != null) _web.CoreWebView2.PostWebMessageAsString(message);
    }

    private void PostSettings()
    {
        PostToPage("settings|" + SettingsForm.ReadString("LayerName", "") + "|" + (SettingsForm.ReadBool("Watermark", true) ? "1" : "0"));
    }

    private void Navigate(string path)
    {
        if (_web.CoreWebView2 != null) _web.CoreWebView2.Navigate(Program.AppUrl + path);
    }

    private void ShowFromTray()
    {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        if (SettingsForm.ReadBool("BarVisible", true)) _bar.Show();
        _bar.Sync();
        Activate();
    }

    public void CloseToTray()
    {
        _bar.Hide();
        Hide();
    }

    public void CycleZoom() { SetZoom((_zoom + 1) % ZoomFactors.Length); }

    public void SetZoom(int level)
    {
        _zoom = Math.Max(0, Math.Min(2, level));
        SettingsForm.SaveInt("Zoom", _zoom);
        _web.ZoomFactor = ZoomFactors[_zoom];
    }

    public void ReloadWeb()
    {
        if (_web.CoreWebView2 != null) _web.Reload();
    }

    public void OpenSettings()
    {
        // 标题栏是置顶窗口，对话框也要置顶，才不会被它挡住。
        using (SettingsForm form = new SettingsForm(this) { TopMost = true }) form.ShowDialog(this);
    }

    public void OpenTutorial() { Navigate("tutorial"); }

    public void OpenSupport() { Navigate("support"); }

    public void OpenCredit() { Navigate("credit"); }

    public void ShowLogin() { Navigate("login"); }

    public void Logout()
    {
        Navigate("logout");
        _bar.SetAccount(false, null, null, 0, false);
    }

    public void StartDrag() { StartResize(0x2); }

    // 10 左、11 右、12 上：交给系统按非客户区拖动处理（0x2 是标题栏拖动）。
    public void StartResize(int hit)
    {
        try { ReleaseCapture(); SendMessage(Handle, 0xA1, hit, 0); } catch { }
    }

    public void SetBarVisible(bool visible)
    {
        SettingsForm.SaveBool("BarVisible", visible);
        if (!visible) _bar.Hide();
        else if (Visible) { _bar.Show(); _bar.Sync(); }
    }

    public void SetBarOpacity(int percent)
    {
        SettingsForm.SaveInt("BarOpacity", percent);
        _bar.Opacity = Math.Max(40, Math.Min(100, percent)) / 100.0;
    }

    public void SetNotifications(bool enabled) { SettingsForm.SaveBool("NotifyEnabled", enabled); }

    public void SetLayerName(string name)
    {
        SettingsForm.SaveString("LayerName", name);
        PostSettings();
    }

    public void SetWatermark(bool enabled)
    {
        SettingsForm.SaveBool("Watermark", enabled);
        PostSettings();
    }

    public void ExitApp()
    {
        _exiting = true;
        _tray.Visible = false;
        _tray.Dispose();
        // 设置对话框里的「退出桌面版」在模态循环里调用，所以结束整个程序的消息循环，而不只是关主窗口。
        Application.Exit();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // 只有 ExitApp 真正退出；其余关闭方式都只是藏到托盘。
        if (!_exiting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; CloseToTray(); return; }
        base.OnFormClosing(e);
    }
}
