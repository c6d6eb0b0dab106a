using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

// 窗体共用一个 X 显示和消息循环，测试逐个运行。
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

internal static class Ui
{
    // 跑消息循环，直到条件成立或超时。
    internal static bool Pump(Func<bool> until, int ms = 10000)
    {
        Stopwatch sw = Stopwatch.StartNew();
        while (!until())
        {
            if (sw.ElapsedMilliseconds > ms) return false;
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return true;
    }

    internal static T Field<T>(object owner, string name)
    {
        return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }

    internal static IEnumerable<Control> All(Control parent)
    {
        foreach (Control c in parent.Controls)
        {
            yield return c;
            foreach (Control d in All(c)) yield return d;
        }
    }

    internal static void Click(NotifyIcon tray, string text)
    {
        tray.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text).PerformClick();
    }

    // Label 没有 PerformClick，像鼠标点了一下那样触发它的 Click。
    internal static void ClickLabel(Label label)
    {
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(label, new object[] { EventArgs.Empty });
    }

    internal static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "evderex_test_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
