/*
 * Draws a thin bordered bar that fills in proportion to Value (0 to 100) or, at -1, sweeps a
 * quarter-width block across repeatedly. A timer advances the sweep phase and runs only while the
 * bar is indeterminate and visible.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WarOfTimes.Launcher;

/// <summary>Lightweight determinate/indeterminate progress bar (WinForms <c>ProgressBar</c>
/// lacks neither, but its visuals are uncontrollable). Value -1 = indeterminate shimmer.</summary>
internal sealed class ThinProgress : Control
{
    int _value;
    float _phase;
    readonly System.Windows.Forms.Timer _anim = new() { Interval = 30 };

    public ThinProgress()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.Selectable, true);
        Height = 6;
        // Each 30 ms tick adds 0.018 to the phase, so one sweep takes about 56 ticks, roughly 1.7
        // seconds.
        _anim.Tick += (_, _) => { _phase = (_phase + 0.018f) % 1f; Invalidate(); };
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Value
    {
        get => _value;
        // Values below -1 clamp to -1 and values above 100 clamp to 100.
        set { _value = Math.Clamp(value, -1, 100); _anim.Enabled = _value < 0 && Visible; Invalidate(); }
    }

    protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); _anim.Enabled = _value < 0 && Visible; }
    protected override void Dispose(bool disposing) { if (disposing) _anim.Dispose(); base.Dispose(disposing); }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Theme.Panel);
        using var track = new Pen(Theme.Border);
        e.Graphics.DrawRectangle(track, 0, 0, Width - 1, Height - 1);
        using var brush = new SolidBrush(Theme.Gold);
        // Integer math truncates. For example, Width 202 and Value 50 fill 100 pixels.
        if (_value >= 0) { e.Graphics.FillRectangle(brush, 1, 1, (Width - 2) * _value / 100, Height - 2); return; }
        // x runs from -w at phase 0 to Width at phase 1, so the block enters at the left and fully
        // leaves at the right.
        int w = Width / 4, x = (int)((Width + w) * _phase) - w;
        // The clip keeps the block inside the border while it is partly off either end.
        e.Graphics.SetClip(new Rectangle(1, 1, Width - 2, Height - 2));
        e.Graphics.FillRectangle(brush, x, 1, w, Height - 2);
    }
}
