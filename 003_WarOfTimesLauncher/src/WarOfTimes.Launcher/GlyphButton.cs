/*
 * Draws a window-caption button that shows one icon-font character, centred, in the control's
 * client area. The mouse overrides toggle a hover flag and repaint. While hovered, a translucent
 * overlay fills the control and the glyph turns white. The overlay is red when Danger is set and
 * dark otherwise. The tip string serves as both the tooltip and the accessible name.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WarOfTimes.Launcher;

/// <summary>Small window-caption glyph button (minimize / maximize / close) with hover highlight.</summary>
internal sealed class GlyphButton : Control
{
    bool _hover;
    public bool Danger { get; set; }

    public GlyphButton(string glyph, string tip)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Text = glyph;
        AccessibleName = tip;
        // Text holds the glyph character, which renders as an icon only in this font.
        Font = new Font("Segoe MDL2 Assets", 9.5f);
        Cursor = Cursors.Hand;
        new ToolTip().SetToolTip(this, tip);
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (_hover)
        {
            // Danger buttons get a strong red overlay with alpha 200. Other buttons get a faint
            // black darkening with alpha 90.
            using var bg = new SolidBrush(Danger ? Color.FromArgb(200, 170, 50, 40) : Color.FromArgb(90, 0, 0, 0));
            e.Graphics.FillRectangle(bg, ClientRectangle);
        }
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, _hover ? Color.White : Theme.Text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
    }
}
