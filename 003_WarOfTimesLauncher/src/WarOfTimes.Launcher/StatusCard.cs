/*
 * A self-painted card showing the lobby's ServerStatus: a rounded panel, a dot coloured by State,
 * the Title on one line and the Detail wrapped beneath it. It starts as Checking, and every new
 * Status repaints it.
 */
using System.Drawing.Drawing2D;
using WoT.Launcher.Logic;

namespace WarOfTimes.Launcher;

/// <summary>The lobby's light: a coloured dot, what it means, and one line of detail.</summary>
internal sealed class StatusCard : Control
{
    private ServerStatus _status = ServerStatus.Checking;

    public StatusCard()
    {
        // User painting with double buffering lets OnPaint draw the whole card in one pass without
        // flicker.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Font = Fonts.Body(10.5F, FontStyle.Bold);
    }

    public ServerStatus Status
    {
        get => _status;
        set { _status = value; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Theme.Background);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // The half-pixel inset and the shortened width and height keep the one-pixel border inside
        // the control's bounds.
        using (GraphicsPath frame = Theme.Rounded(new RectangleF(0.5F, 0.5F, Width - 1.5F, Height - 1.5F), 3))
        using (var fill = new SolidBrush(Theme.Panel))
        using (var border = new Pen(Theme.Border))
        {
            g.FillPath(fill, frame);
            g.DrawPath(border, frame);
        }

        // Checking, and any state not listed, gets the faint colour.
        Color light = _status.State switch
        {
            LobbyState.Online => Theme.Good,
            LobbyState.Offline => Theme.Bad,
            LobbyState.Mismatch => Theme.Gold,
            _ => Theme.Faint,
        };
        using (var dot = new SolidBrush(light))
        {
            // The 12-pixel dot is centred on the card's height: its top sits 6 pixels above the
            // middle.
            g.FillEllipse(dot, 18, Height / 2F - 6, 12, 12);
        }

        var flags = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;
        TextRenderer.DrawText(g, _status.Title, Font, new Rectangle(44, 8, Width - 56, 24), Theme.Text, flags);
        using Font detail = Fonts.Body(8.5F);
        TextRenderer.DrawText(g, _status.Detail, detail, new Rectangle(44, 32, Width - 56, 34), Theme.Muted,
            TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }
}
