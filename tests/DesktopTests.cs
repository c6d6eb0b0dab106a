using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class DesktopTests : IDisposable
{
    private static readonly string BridgeFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvderexAI", "cep_bridge.json");
    private readonly MainForm _main = new MainForm();

    public DesktopTests()
    {
        _main.Show();
        Assert.True(Ui.Pump(() => PageGot("settings|", true)));
    }

    public void Dispose()
    {
        _main.ExitApp();
        _main.Dispose();
    }

    private WebView2 Web { get { return _main.Controls.OfType<WebView2>().Single(); } }
    private TitleBarForm Bar { get { return Ui.Field<TitleBarForm>(_main, "_bar"); } }

    // 扮演网页：在替身的输入框里写消息，点「发送」。
    private void PostFromPage(string message)
    {
        Web.Message.Text = message;
        Ui.All(Web).OfType<Button>().Single(b => b.Text == "发送").PerformClick();
    }

    private bool PageGot(string message, bool prefix = false)
    {
        return Web.Received.Items.Cast<string>().Any(m => prefix ? m.StartsWith("→ 网页：" + message) : m == "→ 网页：" + message);
    }

    // 回环上的桥：用给定的状态码回答，记下收到的令牌和脚本。
    internal static HttpListener Bridge(HttpStatusCode status, string[] seen)
    {
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        HttpListener http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        http.Start();
        Directory.CreateDirectory(Path.GetDirectoryName(BridgeFile));
        File.WriteAllText(BridgeFile, "{\"port\": " + port + ", \"token\": \"tok-1\"}");
        Task.Run(() =>
        {
            HttpListenerContext ctx = http.GetContext();
            seen[0] = ctx.Request.Url.AbsolutePath + " " + ctx.Request.Headers["X-HSB-Token"];
            seen[1] = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
            byte[] body = Encoding.UTF8.GetBytes("PS:" + seen[1]);
            ctx.Response.StatusCode = (int)status;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        });
        return http;
    }

    [Fact]
    public void AccountMessageShowsUidAndBadge()
    {
        PostFromPage("account|1|10086|旗舰版|88|1");
        Assert.Equal("UID：10086", Ui.Field<Label>(Bar, "_uid").Text);
        Assert.Equal("旗舰", Ui.Field<Label>(Bar, "_level").Text);
        Label credit = Ui.All(Bar).OfType<Label>().Single(l => l.Text == "积分 88");
        Assert.True(credit.Visible);
        PostFromPage("account|0");
        Assert.Equal("未登录", Ui.Field<Label>(Bar, "_uid").Text);
        Assert.False(credit.Visible);
    }

    [Fact]
    public void EvalMessageGoesThroughBridgeAndAnswerComesBack()
    {
        string[] seen = new string[2];
        using (HttpListener http = Bridge(HttpStatusCode.OK, seen))
        {
            PostFromPage("eval|7|app.name|x");
            Assert.True(Ui.Pump(() => PageGot("eval|7|PS:app.name|x")));
        }
        Assert.Equal("/eval tok-1", seen[0]);
    }

    [Fact]
    public void EvalWithoutBridgeTellsPageItIsOff()
    {
        File.Delete(BridgeFile);
        PostFromPage("eval|8|app.name");
        Assert.True(Ui.Pump(() => PageGot("evaloff|8")));
    }

    [Fact]
    public void MalformedMessagesAreIgnored()
    {
        PostFromPage("account|1|10086");
        PostFromPage("eval|9");
        PostFromPage("nonsense");
        Assert.Equal("未登录", Ui.Field<Label>(Bar, "_uid").Text);
        Assert.False(PageGot("eval"));
    }

    [Fact]
    public void ZoomButtonCyclesThreeSizesAndIsKept()
    {
        Button zoom = Ui.All(Bar).OfType<WindowIconButton>().ElementAt(2);
        double start = Web.ZoomFactor;
        double[] seen = new double[3];
        for (int i = 0; i < 3; i++) { zoom.PerformClick(); seen[i] = Web.ZoomFactor; }
        Assert.Equal(3, seen.Distinct().Count());
        Assert.Equal(start, seen[2]);
        zoom.PerformClick();
        using (MainForm again = new MainForm()) Assert.Equal(seen[0], again.Controls.OfType<WebView2>().Single().ZoomFactor);
    }

    [Fact]
    public void SettersSaveWhatSettingsReadsAndApplyAtOnce()
    {
        _main.SetBarOpacity(55);
        Assert.Equal(55, SettingsForm.ReadInt("BarOpacity", 100));
        Assert.Equal(0.55, Bar.Opacity, 2);
        _main.SetBarVisible(false);
        Assert.False(SettingsForm.ReadBool("BarVisible", true));
        Assert.False(Bar.Visible);
        _main.SetBarVisible(true);
        Assert.True(Bar.Visible);
        _main.SetNotifications(false);
        Assert.False(SettingsForm.ReadBool("NotifyEnabled", true));
        _main.SetLayerName("花色图层");
        Assert.Equal("花色图层", SettingsForm.ReadString("LayerName", ""));
        _main.SetWatermark(false);
        Assert.False(SettingsForm.ReadBool("Watermark", true));
        Assert.True(PageGot("settings|花色图层|0"));
        _main.SetWatermark(true);
        _main.SetNotifications(true);
    }

    [Fact]
    public void CloseButtonHidesToTrayAndTrayShowRestores()
    {
        Ui.All(Bar).OfType<WindowIconButton>().First().PerformClick();
        Assert.False(_main.Visible);
        Assert.False(Bar.Visible);
        Ui.Click(Ui.Field<NotifyIcon>(_main, "_tray"), "显示花色宝AI");
        Assert.True(_main.Visible);
        Assert.True(Bar.Visible);
    }

    [Fact]
    public void StartShowsBarAboveAppUrlAndTitleBarButtonsWork()
    {
        Assert.Equal(new Uri(Program.AppUrl), Web.Source);
        Assert.Same(_main, Bar.Owner);
        Assert.True(Bar.Visible);
        int loads = Web.Received.Items.Count;
        Ui.All(Bar).OfType<WindowIconButton>().ElementAt(3).PerformClick();
        Assert.True(Ui.Pump(() => Web.Received.Items.Count >= loads + 2));
        Ui.ClickLabel(Ui.All(Bar).OfType<Label>().Single(l => l.Text == "教程"));
        Assert.Equal(new Uri(Program.AppUrl + "tutorial"), Web.Source);
        Ui.ClickLabel(Ui.All(Bar).OfType<Label>().Single(l => l.Text == "客服"));
        Assert.Equal(new Uri(Program.AppUrl + "support"), Web.Source);
    }

    [Fact]
    public void NotifyMessageShowsBalloonOnlyWhileNotificationsAreOn()
    {
        NotifyIcon tray = Ui.Field<NotifyIcon>(_main, "_tray");
        int shown = 0;
        tray.BalloonTipShown += delegate { shown++; };
        _main.SetNotifications(false);
        PostFromPage("notify|完成");
        Ui.Pump(() => shown > 0, 500);
        Assert.Equal(0, shown);
        _main.SetNotifications(true);
        PostFromPage("notify|完成");
        Assert.True(Ui.Pump(() => shown > 0));
    }

    [Fact]
    public void SettingsDialogListsPhotoshopSavesChoiceStartsItAndLogsOut()
    {
        string old = Environment.CurrentDirectory;
        Environment.CurrentDirectory = Ui.TempDir();
        string ps = Path.Combine("Adobe", "Adobe Photoshop 2099");
        Directory.CreateDirectory(ps);
        File.WriteAllText(Path.Combine(ps, "Photoshop.exe"), "#!/bin/sh\ntouch \"$(dirname \"$0\")/ran.txt\"\n");
        System.Diagnostics.Process.Start("chmod", "+x \"" + Path.Combine(ps, "Photoshop.exe") + "\"").WaitForExit();
        Exception failure = null;
        string listed = null;
        // 对话框是模态的：在它的消息循环里操作它。
        _main.BeginInvoke((Action)delegate
        {
            Form dialog = Application.OpenForms.OfType<SettingsForm>().Single();
            try
            {
                Assert.True(dialog.TopMost);
                ComboBox combo = Ui.All(dialog).OfType<ComboBox>().Single();
                combo.SelectedIndex = 1;
                listed = combo.Text;
                Ui.All(dialog).OfType<Button>().Single(b => b.Text == "启动所选版本").PerformClick();
                Ui.All(dialog).OfType<CheckBox>().Single(c => c.Text == "显示悬浮条").Checked = false;
                Ui.All(dialog).OfType<Button>().Single(b => b.Text == "退出登录").PerformClick();
            }
            catch (Exception ex) { failure = ex; dialog.Close(); }
        });
        try
        {
            Ui.ClickLabel(Ui.All(Bar).OfType<Label>().Single(l => l.Text == "\uE713"));
            if (failure != null) throw failure;
            Assert.Equal("Photoshop 2099", listed);
            Assert.Equal(ps, SettingsForm.ReadPsPath());
            Assert.True(Ui.Pump(() => File.Exists(Path.Combine(ps, "ran.txt"))));
            Assert.False(Bar.Visible);
            Assert.Equal(new Uri(Program.AppUrl + "logout"), Web.Source);
        }
        finally { Environment.CurrentDirectory = old; _main.SetBarVisible(true); }
    }

    [Theory]
    [InlineData(null, HttpStatusCode.OK, null)]
    [InlineData("{\"port\": 1}", HttpStatusCode.OK, null)]
    [InlineData("", HttpStatusCode.Forbidden, null)]
    [InlineData("", HttpStatusCode.InternalServerError, "ERR|CEP 桥执行失败：PS:x")]
    public void BridgeClientTellsNoBridgeForbiddenAndErrorApart(string file, HttpStatusCode status, string expected)
    {
        string[] seen = new string[2];
        using (HttpListener http = Bridge(status, seen))
        {
            if (file == null) File.Delete(BridgeFile);
            else if (file != "") File.WriteAllText(BridgeFile, file);
            Assert.Equal(expected, CepBridgeClient.Eval("x"));
        }
    }

    [Theory]
    [InlineData("体验", false, "初级")]
    [InlineData("基础", true, "专业")]
    [InlineData("企业团队", true, "旗舰")]
    public void SetAccountPicksBadge(string plan, bool member, string badge)
    {
        Bar.SetAccount(true, "1", plan, 0, member);
        Assert.Equal(badge, Ui.Field<Label>(Bar, "_level").Text);
    }
}
