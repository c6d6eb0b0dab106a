extern alias installer;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using InstallerForm = installer::InstallerForm;

public class InstallerTests
{
    private const string Entry = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\EvderexAI Desktop";
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private static readonly string WebView2Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "EdgeWebView", "Application", "120.0.0.0");

    private static void Prerequisites(bool present)
    {
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            k.SetValue("Release", present ? 528040 : 378389, RegistryValueKind.DWord);
        if (Directory.Exists(WebView2Dir)) Directory.Delete(WebView2Dir, true);
        if (!present) return;
        Directory.CreateDirectory(WebView2Dir);
        File.WriteAllText(Path.Combine(WebView2Dir, "msedgewebview2.exe"), "");
    }

    private static bool Check(string name)
    {
        return (bool)typeof(InstallerForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
    }

    [Fact]
    public void PresenceChecksAnswerFromRegistryAndRuntimeFolders()
    {
        Prerequisites(false);
        Assert.False(Check("HasNet48"));
        Assert.False(Check("HasWebView2"));
        Prerequisites(true);
        Assert.True(Check("HasNet48"));
        Assert.True(Check("HasWebView2"));
    }

    // 本机上 Program Files 和 Common Files 是空路径，装出的都是相对名字，所以在空目录里装。
    [Fact]
    public void InstallFromPayloadThenUninstallRemovesIt()
    {
        Prerequisites(true);
        string old = Environment.CurrentDirectory;
        Environment.CurrentDirectory = Ui.TempDir();
        try
        {
            using (InstallerForm form = new InstallerForm())
            {
                form.Show();
                Button action = Ui.All(form).OfType<Button>().Single();
                action.PerformClick();
                Assert.Equal("完成", action.Text);
                action.PerformClick();
                Assert.False(form.Visible);
            }
            string[] extensions = { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), @"Adobe\CEP\extensions\com.evderex.ps"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86), @"Adobe\CEP\extensions\com.evderex.ps") };
            foreach (string ext in extensions) Assert.True(File.Exists(Path.Combine(ext, "index.html")));
            string programs = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string desktop = Path.Combine(programs, @"EvderexAI\Desktop"), launcher = Path.Combine(programs, "EvderexAI", "花色宝AI启动器.exe");
            Assert.True(File.Exists(Path.Combine(desktop, "EvderexDesktop.exe")));
            Assert.True(File.Exists(launcher));
            for (int ver = 6; ver <= 16; ver++)
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Adobe\CSXS." + ver)) Assert.Equal("1", k.GetValue("PlayerDebugMode"));
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(Entry))
                Assert.Equal("\"" + Path.Combine(programs, "EvderexAI", "EvderexAI_Uninstall.exe") + "\" --uninstall", k.GetValue("UninstallString"));
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Run)) k.SetValue("EvderexAI", "launcher");

            InstallerForm.Uninstall();
            foreach (string ext in extensions) Assert.False(Directory.Exists(ext));
            Assert.False(Directory.Exists(desktop));
            Assert.False(File.Exists(launcher));
            Assert.Null(Registry.LocalMachine.OpenSubKey(Entry));
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Run)) Assert.Null(k.GetValue("EvderexAI"));
        }
        finally { Environment.CurrentDirectory = old; }
    }
}
