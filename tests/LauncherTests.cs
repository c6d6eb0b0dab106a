extern alias launcher;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using TrayApp = launcher::TrayApp;

public class LauncherTests
{
    private static readonly string Ini = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvderexAI", "launcher.ini");
    private string _dir, _ran;

    // 放一个自己的小脚本顶替 Photoshop：它把启动时的当前目录写进同一目录的 ran.txt。
    private TrayApp Start(string autoStartPs)
    {
        _dir = Ui.TempDir();
        _ran = Path.Combine(_dir, "ran.txt");
        string exe = Path.Combine(_dir, "Photoshop.exe");
        File.WriteAllText(exe, "#!/bin/sh\npwd > ran.txt\n");
        Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
        Directory.CreateDirectory(Path.GetDirectoryName(Ini));
        File.WriteAllText(Ini, "psPath=" + exe + "\nautoStartPs=" + autoStartPs + "\n");
        return new TrayApp();
    }

    private static NotifyIcon Tray(TrayApp app) { return Ui.Field<NotifyIcon>(app, "_tray"); }

    [Fact]
    public void StartReadsIniAndStartsPhotoshopOnlyWhenAutoStartIsOn()
    {
        TrayApp off = Start("0");
        Assert.False(Ui.Pump(() => File.Exists(_ran), 1500));
        Ui.Click(Tray(off), "退出");

        TrayApp on = Start("1");
        Assert.True(Ui.Pump(() => File.Exists(_ran)));
        Ui.Click(Tray(on), "退出");
    }

    [Fact]
    public void OpenButtonStartsConfiguredPhotoshopInItsOwnFolder()
    {
        TrayApp app = Start("0");
        Form window = Ui.Field<Form>(app, "_window");
        Ui.Click(Tray(app), "显示 / 隐藏 启动器");
        Ui.All(window).OfType<Button>().Single(b => b.Text == "打开 Photoshop").PerformClick();
        Assert.True(Ui.Pump(() => File.Exists(_ran) && File.ReadAllText(_ran).Trim().Length > 0));
        Assert.Equal(_dir, File.ReadAllText(_ran).Trim());
        Ui.Click(Tray(app), "退出");
    }

    [Fact]
    public void ShowHideTogglesWindowAndClosingOnlyHides()
    {
        TrayApp app = Start("0");
        Form window = Ui.Field<Form>(app, "_window");
        Ui.Click(Tray(app), "显示 / 隐藏 启动器");
        Assert.True(window.Visible);
        window.Close();
        Assert.False(window.Visible);
        Assert.False(window.IsDisposed);
        // 注销或关机时的关闭不能被拦下。
        FormClosingEventArgs logoff = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
        typeof(Form).GetMethod("OnFormClosing", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, new object[] { logoff });
        Assert.False(logoff.Cancel);
        Ui.Click(Tray(app), "显示 / 隐藏 启动器");
        Assert.True(window.Visible);
        Ui.Click(Tray(app), "显示 / 隐藏 启动器");
        Assert.False(window.Visible);
        Ui.Click(Tray(app), "退出");
    }

    [Fact]
    public void StartupItemWritesAndRemovesRunValue()
    {
        const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        Registry.CurrentUser.CreateSubKey(run).Dispose();
        TrayApp app = Start("0");
        Ui.Click(Tray(app), "开机启动");
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(run))
            Assert.Equal("\"" + Application.ExecutablePath + "\"", key.GetValue("EvderexAI"));
        Ui.Click(Tray(app), "开机启动");
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(run))
            Assert.Null(key.GetValue("EvderexAI"));
        Ui.Click(Tray(app), "退出");
    }

    [Fact]
    public void QuitEndsTheTrayApp()
    {
        TrayApp app = Start("0");
        bool ended = false;
        app.ThreadExit += delegate { ended = true; };
        Ui.Click(Tray(app), "退出");
        Assert.True(ended);
        Assert.True(Ui.Field<Form>(app, "_window").IsDisposed);
    }
}
