using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace WarOfTimes.Launcher;

/// <summary>
/// The top of the window: the banner art for the session's era, scaled to fill and cropped, with
/// the title and era mark set over it and the installed version along the bottom.
///
/// All placement inside the art scales with the banner's width, so it lines up the same at
/// 1000x660 and on a 150% display.
/// </summary>
internal sealed class Banner : Control
{
    private readonly Image? _art;
    private readonly string _era;

    public string Version
    {
        get => _version;
        set { _version = value; Invalidate(); }
    }

    private string _version = "";

    public Banner(Image? art, string era)
    {
        _art = art;
        _era = era;

        // Everything placed here depends on Width, so a resize repaints the whole control.
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Theme.Background);

        if (_art is not null)
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;

            // Cover, not fit: the band is wider than the art's aspect ratio, so the sides are cropped.
            float scale = Math.Max((float)Width / _art.Width, (float)Height / _art.Height);
            // The art is anchored at the top-left, so any overflow falls off the right or bottom
            // edge. For example, art of 1920x1080 in a 998x330 band scales by 0.52 to 998x562, and
            // the lower 232 pixels are cut.
            g.DrawImage(_art, new RectangleF(0, 0, _art.Width * scale, _art.Height * scale));
        }

        // A light shade along the top, fading out downwards.
        using (var veil = new LinearGradientBrush(new Rectangle(0, 0, Width, 60),
            Color.FromArgb(110, 0, 0, 0), Color.FromArgb(0, 0, 0, 0), LinearGradientMode.Vertical))
        {
            g.FillRectangle(veil, 0, 0, Width, 60);
        }

        // 998 is the width MainForm gives the banner at 96 DPI, so widthScale is 1 there. At 150%
        // the banner is 1497 wide and widthScale is 1.5.
        float widthScale = Width / 998F;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        // Sizes scale with the banner's width and are taken back out of the display's DPI,
        // so this whole banner group scales together.
        float titleEm = 36F * widthScale * 96F / DeviceDpi;
        float markEm = 10.5F * widthScale * 96F / DeviceDpi;
        float metaEm = 9F * widthScale * 96F / DeviceDpi;

        using var title = Fonts.Title(titleEm);
        using var mark = Fonts.Title(markEm);
        using var meta = Fonts.Body(metaEm);

        var origin = new PointF(36 * widthScale, 222 * widthScale);

        using (var shade = new SolidBrush(Color.FromArgb(170, 0, 0, 0)))
        {
            // The shadow must be drawn before the gradient text so the text covers it.
            g.DrawString("WAR OF TIMES", title, shade, origin.X + 2 * widthScale, origin.Y + 3 * widthScale);
            // The era shadow sits one scaled unit right and one unscaled pixel below the era text
            // drawn later.
            g.DrawString(_era, mark, shade, 41 * widthScale, 283 * widthScale + 1);
        }

        // The gradient runs down the height of the title.
        using (var gradient = new LinearGradientBrush(
            new RectangleF(0, origin.Y, 10, 60 * widthScale), Theme.GoldLight, Theme.Bronze, LinearGradientMode.Vertical))
        {
            g.DrawString("WAR OF TIMES", title, gradient, origin);
        }

        using (var rule = new Pen(Color.FromArgb(160, Theme.Bronze), 1))
        {
            g.DrawLine(rule, 42 * widthScale, 278 * widthScale, 300 * widthScale, 278 * widthScale);
        }

        using (var text = new SolidBrush(Theme.Text))
        {
            g.DrawString(_era, mark, text, 40 * widthScale, 283 * widthScale);
        }

        // An empty version draws nothing.
        if (_version.Length > 0)
        {
            SizeF size = g.MeasureString(_version, meta);
            using var muted = new SolidBrush(Theme.Muted);
            g.DrawString(_version, meta, muted, Width - size.Width - 30 * widthScale, 290 * widthScale);
        }
    }
}
