// 替身：代替 Microsoft.Web.WebView2（本机没有它驱动的 Edge 运行库）。只含 MainForm 用到的成员，
// 名称、命名空间和签名与真包一致。它不联网、不取网页：显示当前地址和缩放，记下桌面端发给网页的消息，
// 并有一个输入框和「发送」按钮，让人扮演网页向桌面端发消息（触发 WebMessageReceived）。
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        private CoreWebView2Environment() { }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2
    {
        private readonly WinForms.WebView2 _view;
        internal CoreWebView2(WinForms.WebView2 view) { _view = view; }

        public void Navigate(string uri) { _view.Source = new Uri(uri); }

        public void PostWebMessageAsString(string webMessageAsString) { _view.Received.Items.Add("→ 网页：" + webMessageAsString); }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message) { _message = message; }

        public string TryGetWebMessageAsString() { return _message; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly Label _address;
        internal readonly ListBox Received;
        internal readonly TextBox Message;
        private Uri _source;
        private double _zoom = 1.0;

        public WebView2()
        {
            BackColor = Color.FromArgb(30, 30, 30);
            _address = new Label { Dock = DockStyle.Top, Height = 28, ForeColor = Color.Gainsboro, Font = new Font("Microsoft YaHei", 9f) };
            Panel send = new Panel { Dock = DockStyle.Bottom, Height = 32 };
            Message = new TextBox { Dock = DockStyle.Fill };
            Button post = new Button { Text = "发送", Dock = DockStyle.Right, Width = 80, ForeColor = Color.Gainsboro };
            post.Click += delegate { if (WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs(Message.Text)); };
            send.Controls.Add(Message);
            send.Controls.Add(post);
            Received = new ListBox { Dock = DockStyle.Fill, BackColor = Color.FromArgb(24, 24, 24), ForeColor = Color.Gainsboro };
            Controls.Add(Received);
            Controls.Add(send);
            Controls.Add(_address);
            ShowState();
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public Uri Source
        {
            get { return _source; }
            set { _source = value; ShowState(); Reload(); }
        }

        public double ZoomFactor
        {
            get { return _zoom; }
            set { _zoom = value; ShowState(); }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        // 和真控件一样，导航完成在之后的消息循环里才通知。
        public void Reload()
        {
            Received.Items.Add("载入 " + _source);
            if (IsHandleCreated) BeginInvoke((Action)RaiseCompleted);
            else RaiseCompleted();
        }

        private void RaiseCompleted()
        {
            if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs());
        }

        private void ShowState() { _address.Text = "网页替身  地址：" + _source + "    缩放：" + _zoom.ToString("0.##"); }
    }
}
