/*
 * Builds a borderless, always-on-top bar, 112 pixels tall, that sits over MainForm's client area:
 * a dark title strip with the app name and four painted window buttons, and an info strip with
 * account state, tutorial, support and settings links. Each clickable button or link acts on
 * MainForm, so MainForm owns the behaviour. The bar works either as its own top-level window or
 * embedded as a child. As a top-level window, Sync pins it to MainForm's client top and OnMove
 * drags MainForm along, with a shared _syncing flag stopping the two from chasing each other. When
 * embedded, MainForm drives position and dragging. WindowIconButton paints the window buttons from
 * a WindowGlyph value.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal sealed class TitleBarForm : Form
{
    private readonly MainForm _main;
    private readonly Label _uid;
    private Label _level;
    private Label _credit;
    private Button _login;
    private Panel _sep1;
    private Panel _sep2;

    [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

    /// <summary>
    /// True while Sync moves this form or OnMove moves MainForm; OnMove returns early while it is
    /// set, so a move caused by either step is not pushed back to MainForm again.
    /// </summary>
    private bool _syncing;

    public TitleBarForm(MainForm main)
    {
        _main = main;
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        // 关键：用 Manual + 不启用 AutoScale，避免高 DPI 下二次缩放导致视觉尺寸偏大
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
        // 56(title) + 56(info) + 0(分割) = 112 总高度
        Height = 112;
        // Starts at MainForm's outer width and location; Sync later replaces these with the
        // client-area rectangle when the bar is top-level.
        Width = main.Width;
        Location = main.Location;
        BackColor = Color.FromArgb(66, 66, 66);
        DoubleBuffered = true;

        // 上区域（标题 + 窗口按钮）
        var title = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Color.FromArgb(66, 66, 66) };
        // Left presses on the title panel, name label, button strip and info panel all go to
        // DragTitle, because these children cover the form and its own OnMouseDown never sees
        // those presses.
        title.MouseDown += DragTitle;
        Controls.Add(title);

        var name = new Label
        {
            Text = "PS插件花色宝AI桌面版",
            ForeColor = Color.FromArgb(240, 240, 240),
            Font = new Font("Microsoft YaHei", 9.5f, FontStyle.Bold),
            Left = 18,
            Top = 10,
            Width = 360,
            Height = 36,
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.Transparent
        };
        name.MouseDown += DragTitle;
        title.Controls.Add(name);

        var titleButtons = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            Width = 200,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(0, 10, 6, 0),
            BackColor = Color.FromArgb(66, 66, 66)
        };
        titleButtons.MouseDown += DragTitle;
        title.Controls.Add(titleButtons);

        // The strip flows right to left, so the first button added sits at the far right: close,
        // then minimize, zoom and reload further left.
        var closeBtn = new WindowIconButton(WindowGlyph.Close);
        closeBtn.Click += (_, __) => _main.CloseToTray();
        titleButtons.Controls.Add(closeBtn);

        var minBtn = new WindowIconButton(WindowGlyph.Minimize);
        minBtn.Click += (_, __) => _main.WindowState = FormWindowState.Minimized;
        titleButtons.Controls.Add(minBtn);

        var zoomBtn = new WindowIconButton(WindowGlyph.Font);
        zoomBtn.Click += (_, __) => _main.CycleZoom();
        titleButtons.Controls.Add(zoomBtn);

        var reloadBtn = new WindowIconButton(WindowGlyph.Refresh);
        reloadBtn.Click += (_, __) => _main.ReloadWeb();
        titleButtons.Controls.Add(reloadBtn);

        // 下区域（UID + 教程 + 客服 + 登录）
        var info = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Color.FromArgb(83, 83, 83) };
        info.MouseDown += DragTitle;
        Controls.Add(info);
        title.BringToFront();

        // 分割线1：标题栏 ↔ 信息栏（放窗口最外层，不会被挡住）
        _sep1 = new Panel
        {
            Left = 0,
            Top = 55,
            Width = Width,
            Height = 1,
            BackColor = Color.FromArgb(24, 24, 24),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        Controls.Add(_sep1);
        _sep1.BringToFront();

        // 分割线2：信息栏 ↔ Web 区（放窗口最底部，不会被挡住）
        _sep2 = new Panel
        {
            Left = 0,
            Top = 111,
            Width = Width,
            Height = 1,
            BackColor = Color.FromArgb(24, 24, 24),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };
        Controls.Add(_sep2);
        _sep2.BringToFront();

        // UID 标签
        _uid = new Label
        {
            Text = "未登录",
            Left = 18,
            Top = 13,
            Width = 240,
            Height = 30,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(235, 235, 235),
            Font = new Font("Microsoft YaHei", 9.5f),
            BackColor = Color.Transparent
        };
        info.Controls.Add(_uid);

        // 右侧按钮/标签区
        var helpBox = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            Width = 240,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(0, 10, 10, 0),
            BackColor = Color.FromArgb(83, 83, 83)
        };
        info.Controls.Add(helpBox);

        // 从右往左添加，添加顺序 = 最右到最左
        var chevron = new Label
        {
            Text = "\uE70D",
            ForeColor = Color.FromArgb(220, 220, 220),
            Font = new Font("Segoe MDL2 Assets", 10f),
            Width = 24,
            Height = 30,
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.Transparent
        };
        helpBox.Controls.Add(chevron);

        var settingsBtn = new Label
        {
            Text = "\uE713",
            ForeColor = Color.FromArgb(220, 220, 220),
            Font = new Font("Segoe MDL2 Assets", 11f),
            Width = 30,
            Height = 30,
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.Transparent,
            Cursor = Cursors.Hand,
            Margin = new Padding(1, 0, 3, 0)
        };
        settingsBtn.Click += (_, __) => _main.OpenSettings();
        helpBox.Controls.Add(settingsBtn);

        var helpLink = new Label
        {
            Text = "教程",
            AutoSize = true,
            Height = 30,
            ForeColor = Color.FromArgb(225, 225, 230),
            Font = new Font("Microsoft YaHei", 9f),
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.Transparent,
            Cursor = Cursors.Hand,
            Margin = new Padding(2, 0, 2, 0)
        };
        helpLink.Click += (_, __) => _main.OpenTutorial();
        helpBox.Controls.Add(helpLink);

        var supportLink = new Label
        {
            Text = "客服",
            AutoSize = true,
            Height = 30,
            ForeColor = Color.FromArgb(225, 225, 230),
            Font = new Font("Microsoft YaHei", 9f),
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.Transparent,
            Cursor = Cursors.Hand,
            Margin = new Padding(2, 0, 2, 0)
        };
        supportLink.Click += (_, __) => _main.OpenSupport();
        helpBox.Controls.Add(supportLink);

        // Created hidden and shown only by SetAccount for a logged-in account, with text such as
        // 积分 120 for a credit of 120.
        _credit = new Label
        {
            Text = "积分 --",
            Width = 110,
            Height = 30,
            ForeColor = Color.FromArgb(225, 225, 225),
            Font = new Font("Microsoft YaHei", 8f),
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.Transparent
        };
        helpBox.Controls.Add(_credit);
        _credit.Visible = false;

        // Placed straight in the info panel rather than the right-hand flow, so it keeps a fixed
        // spot just after the UID label; hidden until SetAccount shows it.
        _level = new Label
        {
            Text = "初级",
            Left = 258,
            Top = 14,
            Width = 64,
            Height = 28,
            ForeColor = Color.FromArgb(235, 235, 235),
            Font = new Font("Microsoft YaHei", 8f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.FromArgb(96, 96, 96)
        };
        info.Controls.Add(_level);

        _login = new Button
        {
            Text = "登录",
            Width = 58,
            Height = 26,
            FlatStyle = FlatStyle.Flat,
            FlatAppearance = { BorderSize = 0 },
            BackColor = Color.FromArgb(24, 24, 24),
            ForeColor = Color.FromArgb(240, 240, 240),
            Font = new Font("Microsoft YaHei", 7.5f),
            TabStop = false
        };
        _login.Click += (_, __) => _main.ShowLogin();
        _login.Visible = false;
        _level.Visible = false;
    }

    private static Button Btn(string text, bool icon)
    {
        return new Button
        {
            Text = text,
            Width = 30,
            Height = 32,
            AutoSize = false,
            Margin = new Padding(4, 0, 4, 0),
            TextAlign = ContentAlignment.MiddleCenter,
            FlatStyle = FlatStyle.Flat,
            FlatAppearance = { BorderSize = 0 },
            BackColor = Color.FromArgb(66, 66, 66),
            ForeColor = Color.FromArgb(235, 235, 235),
            Font = icon
                ? new Font("Segoe MDL2 Assets", 9f)
                : new Font("Microsoft YaHei", 8.5f, FontStyle.Bold),
            TabStop = false
        };
    }

    /// <summary>
    /// Writes only the UID line, leaving level and credit untouched; a null or empty uid shows --
    /// in place of a number.
    /// </summary>
    public void SetUid(string uid)
    {
        _uid.Text = string.IsNullOrEmpty(uid) ? "UID：--" : "UID：" + uid;
    }

    /// <summary>
    /// Rebuilds the info strip from account state. A logged-out call resets the UID text and hides
    /// level, credit and login; a logged-in call shows UID, credit and a level badge picked from
    /// plan and member.
    /// </summary>
    public void SetAccount(bool logged, string uid, string plan, int credit, bool member)
    {
        if (!logged)
        {
            _uid.Text = "未登录";
            _level.Visible = false;
            _credit.Visible = false;
            _login.Visible = false;
            return;
        }

        _uid.Text = string.IsNullOrEmpty(uid) ? "UID：--" : "UID：" + uid;
        _level.Visible = true;
        _credit.Visible = true;
        _login.Visible = false;
        _credit.Text = "积分 " + credit;

        // A null plan becomes empty so the Contains checks can run; with no keyword match the
        // badge then depends only on member.
        string normalizedPlan = plan ?? "";
        // Order matters: flagship keywords are checked before membership, so a plan of 企业会员
        // matches 企业 and gets 旗舰 even though it also holds 会员, and member=true cannot lower it.
        // member=true with plan 基础 falls to the second branch and shows 专业.
        if (normalizedPlan.Contains("团队") || normalizedPlan.Contains("企业") || normalizedPlan.Contains("旗舰"))
        {
            _level.Text = "旗舰";
            _level.BackColor = Color.FromArgb(138, 106, 42);
        }
        else if (member || normalizedPlan.Contains("会员") || normalizedPlan.Contains("VIP") || normalizedPlan.Contains("vip"))
        {
            _level.Text = "专业";
            _level.BackColor = Color.FromArgb(47, 91, 138);
        }
        else
        {
            _level.Text = "初级";
            _level.BackColor = Color.FromArgb(96, 96, 96);
        }
    }

    public void BringAbove()
    {
        // 嵌入模式下：确保标题栏在 WebView2 上层
        if (!TopLevel) { BringToFront(); return; }
        // In top-level mode the bar goes back to the top of the topmost windows (HWND_TOPMOST, with
        // SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE, so MainForm keeps the focus). Any exception
        // from SetWindowPos is ignored, so the caller keeps going.
        try
        {
            SetWindowPos(Handle, new IntPtr(-1), 0, 0, 0, 0, 0x13);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Pins the top-level bar over the top 112 pixels of MainForm's client area in screen
    /// coordinates, e.g. a client rectangle at screen (100, 130), 800 wide, gives bounds (100, 130,
    /// 800, 112). Does nothing when embedded or once MainForm is disposed.
    /// </summary>
    public void Sync()
    {
        // 独立窗口模式：标题栏与 MainForm 客户区顶部对齐
        if (!TopLevel) return;
        if (_main == null || _main.IsDisposed) return;
        // Setting Bounds raises OnMove; the flag makes that OnMove return before it writes the
        // bar's location back into MainForm.
        _syncing = true;
        try
        {
            var r = _main.RectangleToScreen(_main.ClientRectangle);
            Bounds = new Rectangle(r.Left, r.Top, r.Width, 112);
            if (_sep1 != null) _sep1.Width = Width;
            // The separators are resized here as well; _sep2 goes back to the last row, 111 for
            // the fixed height of 112.
            if (_sep2 != null) { _sep2.Width = Width; _sep2.Top = Height - 1; }
        }
        finally
        {
            // Reset in finally so a failure while setting bounds cannot leave OnMove permanently
            // switched off.
            _syncing = false;
        }
    }

    /// <summary>
    /// When the top-level bar is moved, for example by the native drag started in DragTitle,
    /// MainForm's Location is set to the bar's new Location so both windows travel together.
    /// </summary>
    protected override void OnMove(EventArgs e)
    {
        base.OnMove(e);
        if (!TopLevel) return; // 嵌入模式位置由 MainForm 驱动，不反向移动
        // Moves started by Sync, or by this method itself, are ignored so the two windows do not
        // keep moving each other.
        if (_syncing) return;
        _syncing = true;
        try
        {
            if (_main != null) _main.Location = Location;
        }
        finally
        {
            _syncing = false;
        }
    }

    /// <summary>
    /// Only presses on the form's own uncovered surface reach here: within 8 pixels of an edge it
    /// starts a MainForm resize, otherwise it drags the bar.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        // The top strip is tested first, so a corner press at (5, 3) resizes from the top; (5, 20)
        // takes the left branch, and on an 800-wide bar X 795 takes the right branch. Each branch
        // passes its own code to StartResize.
        if (e.Y <= 8) _main.StartResize(12);
        else if (e.X <= 8) _main.StartResize(10);
        else if (e.X >= Width - 8) _main.StartResize(11);
        else
        {
            // Mouse capture is released first so the message sent next can start the system's own
            // move loop for this window; OnMove then carries MainForm along.
            ReleaseCapture();
            SendMessage(Handle, 0xA1, 0x2, 0);
        }
    }

    /// <summary>
    /// Shared by the panels and labels: when embedded, MainForm runs the drag itself; when
    /// top-level, the bar starts the same native move as the bare form does in OnMouseDown.
    /// </summary>
    private void DragTitle(object sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        if (!TopLevel) { _main.StartDrag(); return; }
        ReleaseCapture();
        SendMessage(Handle, 0xA1, 0x2, 0);
    }
}

/// <summary>
/// Flat, borderless button that paints its own background and glyph; Text stays empty and the glyph
/// chosen at construction never changes.
/// </summary>
internal sealed class WindowIconButton : Button
{
    private readonly WindowGlyph _glyph;
    private bool _hover;

    public WindowIconButton(WindowGlyph glyph)
    {
        _glyph = glyph;
        Width = 34;
        Height = 34;
        Margin = new Padding(5, 0, 5, 0);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        BackColor = Color.FromArgb(66, 66, 66);
        ForeColor = Color.FromArgb(230, 230, 230);
        Text = "";
        TabStop = false;
        Cursor = Cursors.Hand;
        // User painting with double buffering means OnPaint draws the whole control, so the
        // default button look never shows and repaints do not flicker.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    /// <summary>
    /// Hover is tracked by hand, and Invalidate forces a repaint so the background changes at once.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hover = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = false;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        Color bg = Color.FromArgb(66, 66, 66);
        // On hover, close gets a reddish background and every other glyph a slightly lighter grey;
        // without hover all glyphs share the bar colour.
        if (_hover) bg = _glyph == WindowGlyph.Close ? Color.FromArgb(122, 48, 48) : Color.FromArgb(80, 80, 80);
        using (var bgBrush = new SolidBrush(bg))
            g.FillRectangle(bgBrush, ClientRectangle);

        using (var pen = new Pen(Color.FromArgb(232, 232, 232), 1.6f))
        {
            pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
            pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
            // Glyphs are drawn around the centre; at the default 34 by 34 size that is (17, 17),
            // and most shapes reach 9 pixels either side.
            float cx = Width / 2f;
            float cy = Height / 2f;
            switch (_glyph)
            {
                case WindowGlyph.Refresh:
                    // The 18-pixel circle starts at -55 degrees and sweeps 285, leaving a
                    // 75-degree gap near the top right; the two short lines form an arrowhead at
                    // that gap.
                    var arcRect = new RectangleF(cx - 9, cy - 9, 18, 18);
                    g.DrawArc(pen, arcRect, -55, 285);
                    g.DrawLine(pen, cx + 5, cy - 11, cx + 9, cy - 6);
                    g.DrawLine(pen, cx + 9, cy - 6, cx + 3, cy - 5);
                    break;
                case WindowGlyph.Minimize:
                    g.DrawLine(pen, cx - 9, cy, cx + 9, cy);
                    break;
                case WindowGlyph.Close:
                    g.DrawLine(pen, cx - 9, cy - 9, cx + 9, cy + 9);
                    g.DrawLine(pen, cx + 9, cy - 9, cx - 9, cy + 9);
                    break;
                case WindowGlyph.Font:
                case WindowGlyph.FontMinus:
                case WindowGlyph.FontPlus:
                    // The three font glyphs share one branch and differ only in text: Aa, A- or
                    // A+, centred in the whole client rectangle.
                    string txt = _glyph == WindowGlyph.Font ? "Aa" : _glyph == WindowGlyph.FontMinus ? "A-" : "A+";
                    using (var f = new Font("Microsoft YaHei", 9.5f, FontStyle.Bold))
                    using (var b = new SolidBrush(Color.FromArgb(232, 232, 232)))
                    using (var sf = new StringFormat())
                    {
                        sf.Alignment = StringAlignment.Center;
                        sf.LineAlignment = StringAlignment.Center;
                        g.DrawString(txt, f, b, new RectangleF(0, 0, Width, Height), sf);
                    }
                    break;
            }
        }
    }
}

/// <summary>
/// Selects the shape WindowIconButton draws; the title bar uses Refresh, Font, Minimize and Close.
/// </summary>
internal enum WindowGlyph
{
    Refresh, Font, FontMinus, FontPlus, Minimize, Close
}
