/*
 * Draws a rounded, theme-coloured button whose look depends on the Primary, Selected and Enabled
 * settings and on hover and press state. The mouse and state overrides update that state and call
 * Invalidate so the control repaints. OnPaint builds the rounded outline and chooses fill, border
 * and text colours. It then lays out content from left to right: an optional icon, the label, and
 * a hint pinned to the right edge. The label is drawn with GDI+ DrawString when Fonts.IsEmbedded
 * reports the font as embedded, and with TextRenderer otherwise.
 */
#nullable enable
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WarOfTimes.Launcher;

/// <summary>Custom-painted button: amber pill for the primary action, outlined for secondary,
/// selected variants for sidebar nav. Text in an embedded font is drawn with GDI+.</summary>
internal sealed class FlatButton : Control
{
    /// <summary>
    /// Only the mouse overrides change these flags, and OnPaint reads them. Leaving the control
    /// clears both, so a press dragged outside stops looking pressed.
    /// </summary>
    bool _hover, _down;
    public bool Primary { get; set; }
    public bool Selected { get; set; }          // sidebar nav: persistent highlight
    public string? Glyph { get; set; }          // optional MDL2 icon left of text
    public string? Hint { get; set; }           // dim right-hand hint (e.g. a key) for secondary buttons
    public ContentAlignment Align { get; set; } = ContentAlignment.MiddleLeft;

    public FlatButton()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor |
                 ControlStyles.Selectable, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        Font = Fonts.Body(10f);
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; _down = false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// Only the left button counts as a press, so a right-click clears _down instead of setting it.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { _down = e.Button == MouseButtons.Left; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Cursor = Enabled ? Cursors.Hand : Cursors.Default; Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The half-pixel inset puts the 1-pixel border on pixel centres. Taking 1.5 off the size
        // keeps the right and bottom strokes inside the control. Primary buttons get a corner
        // radius of 4 and the others get 3.
        using var path = Theme.Rounded(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Primary ? 4 : 3);

        Color fill, border, textColor;
        if (Primary)
        {
            // Disabled comes first, then pressed, then hover, then the resting colour.
            fill = !Enabled ? Theme.GoldDim : _down ? Theme.Bronze : _hover ? Theme.GoldLight : Theme.Gold;
            border = Enabled ? Color.FromArgb(255, 226, 150) : Theme.GoldDim;
            textColor = Color.FromArgb(Enabled ? 255 : 150, 30, 22, 12);
        }
        else
        {
            // Selected is checked before Enabled, so a selected nav button keeps its highlight
            // even while disabled.
            fill = Selected ? Color.FromArgb(58, 50, 32) : !Enabled ? Theme.Panel : _down ? Theme.Background : _hover ? Theme.PanelHover : Theme.Panel;
            border = Selected ? Theme.Gold : Enabled && _hover ? Theme.Bronze : Theme.Border;
            textColor = Enabled ? Theme.Text : Theme.Faint;
        }
        if (Primary && Enabled)
        {
            // The gradient runs from a 25% lighter colour at the top to the state's fill colour at
            // the bottom.
            var top = ControlPaint.Light(fill, 0.25f);   // vertical gold gradient, brighter top
            using var gb = new LinearGradientBrush(new PointF(0, 0), new PointF(0, Height), top, fill);
            g.FillPath(gb, path);
        }
        else using (var fb = new SolidBrush(fill)) g.FillPath(fb, path);
        using (var pen = new Pen(border)) g.DrawPath(pen, path);

        // The padding is 12 px at 96 DPI, scaled to the control's DPI, so at 144 DPI p is 18. x
        // tracks the left edge for the next piece of content.
        int p = (int)(12 * DeviceDpi / 96f), x = p;
        var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;
        if (Glyph is not null)
        {
            using var gf = new Font("Segoe MDL2 Assets", Font.SizeInPoints * 1.05f);
            var gs = TextRenderer.MeasureText(Glyph, gf);
            TextRenderer.DrawText(g, Glyph, gf, new Rectangle(x, 0, gs.Width, Height), Enabled ? Theme.Gold : Theme.Faint, flags);
            // A third of the padding separates the icon from the label, which is 4 px when p is
            // 12.
            x += gs.Width + p / 3;
        }
        int hintW = 0;
        if (!string.IsNullOrEmpty(Hint))
        {
            using var hf = Fonts.Body(Font.SizeInPoints * 0.82f, FontStyle.Italic);
            hintW = TextRenderer.MeasureText(Hint, hf).Width;
            // The hint is right-aligned and ends p pixels from the right edge.
            TextRenderer.DrawText(g, Hint, hf, new Rectangle(Width - p - hintW, 0, hintW, Height), Theme.Faint, flags);
        }
        // The label gets whatever width is left. For example, Width 200, x 12, p 12 and a 30-pixel
        // hint leave 200 − 12 − 12 − 30 = 146.
        var r = new Rectangle(x, 0, Width - x - p - hintW, Height);
        // Centred text uses the full button width rather than the space left beside the icon and
        // hint.
        if (Align == ContentAlignment.MiddleCenter) { r = new Rectangle(0, 0, Width, Height); }
        bool center = Align == ContentAlignment.MiddleCenter;
        if (center) flags |= TextFormatFlags.HorizontalCenter;
        if (Fonts.IsEmbedded(Font))   // GDI TextRenderer mis-resolves embedded paths even with AddFontFile; GDI+ uses it correctly
        {
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using var tb = new SolidBrush(textColor);
            using var sf = new StringFormat { LineAlignment = StringAlignment.Center, Alignment = center ? StringAlignment.Center : StringAlignment.Near };
            g.DrawString(Text, Font, tb, new RectangleF(r.X, r.Y + 2, r.Width, r.Height), sf);   // GDI+ baseline sits higher than GDI's; nudge
        }
        else TextRenderer.DrawText(g, Text, Font, r, textColor, flags);
    }
}
