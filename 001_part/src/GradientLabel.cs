/*
 * Paints the label's text with a horizontal pink-to-blue gradient across the client rectangle,
 * antialiased, drawn 3 pixels below the top.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal sealed class GradientLabel : Label {
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (LinearGradientBrush brush = new LinearGradientBrush(ClientRectangle,
            Color.FromArgb(255, 80, 180), Color.FromArgb(80, 160, 255), 0f))
        {
            e.Graphics.DrawString(Text, Font, brush, 0f, 3f);
        }
    }
}
