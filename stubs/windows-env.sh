#!/bin/sh
# 替身：给本机（Mono 的注册表和用户目录）补上一台装好前置组件和 Photoshop 的 Windows 10 x64 上
# 程序会读到的东西：.NET 4.8 的 Release、HKCU 的 Run 键、Photoshop 的卸载项（指向旁边的 Photoshop 替身），
# 以及 LocalApplicationData 下的 WebView2 运行库目录。可重复运行。
ps="$(cd "$(dirname "$0")/Adobe/Adobe Photoshop 2026" && pwd)"
csharp -e '
var net = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full");
net.SetValue("Release", 528040, Microsoft.Win32.RegistryValueKind.DWord);
net.Close();
Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run").Dispose();
var ps = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Adobe Photoshop 2026");
ps.SetValue("DisplayName", "Adobe Photoshop 2026");
ps.SetValue("InstallLocation", "'"$ps"'");
ps.Close();
var wv = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "EdgeWebView", "Application", "120.0.0.0");
System.IO.Directory.CreateDirectory(wv).Refresh();
System.IO.File.WriteAllText(System.IO.Path.Combine(wv, "msedgewebview2.exe"), "WebView2 runtime stand-in\n");
print("windows-env: done");
'
