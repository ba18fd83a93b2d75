/*
 * Draws a Windows Forms button in one of three looks, chosen by the primary and flat flags, and
 * repaints itself whenever the pointer enters or leaves it. The Design rectangle is only stored
 * here. SetScale swaps in a font the button creates and owns, and Dispose releases that font along
 * with the control.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SeltaLix;

internal sealed class LauncherButton : Button
{
    private readonly bool primary, flat;
    /// <summary>
    /// Font created by SetScale. It is kept so it can be disposed when it is replaced or when the
    /// button is disposed.
    /// </summary>
    private Font? ownedFont;
    private bool hover;
    internal Rectangle Design { get; }

    internal LauncherButton(Rectangle design, bool primary, bool flat)
    {
        Design = design; this.primary = primary; this.flat = flat;
        // UserPaint hands all drawing to OnPaint, and double buffering avoids flicker on the hover
        // repaints.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0;
        BackColor = Color.FromArgb(9, 23, 44); ForeColor = Color.FromArgb(235, 237, 229);
        Cursor = Cursors.Hand;
        MouseEnter += delegate { hover = true; Invalidate(); };
        MouseLeave += delegate { hover = false; Invalidate(); };
    }

    internal void SetScale(float scale)
    {
        // Primary buttons use 16 px and others 13 px, times the scale, never below 9 px. For
        // example, scale 0.5 gives 8 and 6.5, and both are raised to 9.
        float size = Math.Max(9f, (primary ? 16f : 13f) * scale);
        // Sizes within 0.1 px of the current font are treated as unchanged, so repeated calls at
        // the same scale create no new fonts.
        if (ownedFont != null && Math.Abs(ownedFont.Size - size) < 0.1f) return;
        Font next = new("Segoe UI", size, primary ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        // The old font is disposed only after Font points at the new one, so the control never
        // holds a disposed font.
        Font? previous = ownedFont; Font = next; ownedFont = next; previous?.Dispose();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Color gold = Color.FromArgb(210, 186, 122), steel = Color.FromArgb(235, 237, 229);
        Color fill = primary ? Color.FromArgb(183, 158, 95) : Color.FromArgb(17, 35, 58), text;
        if (hover && Enabled) fill = primary ? Color.FromArgb(226, 203, 143) : Color.FromArgb(32, 54, 80);
        // The disabled colour is applied last, so it overrides the hover colour.
        if (!Enabled) fill = Color.FromArgb(42, 48, 57);
        using SolidBrush brush = new(flat ? Color.FromArgb(9, 23, 44) : fill);
        e.Graphics.FillRectangle(brush, ClientRectangle);
        // Flat buttons fill with the dark background instead of the state colour and get no
        // border.
        if (!flat) using (Pen border = new(primary ? Color.FromArgb(244, 225, 174) : Color.FromArgb(106, 128, 155)))
                e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        // Flat buttons show gold text that turns steel on hover; disabled text is grey whatever
        // the style.
        text = !Enabled ? Color.FromArgb(140, 148, 158) : primary ? Color.FromArgb(18, 25, 35) : flat ? (hover ? steel : gold) : steel;
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        // The focus rectangle is inset 4 px and drawn only when Windows asks for focus cues, such
        // as after keyboard navigation.
        if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -4, -4), gold, fill);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { ownedFont?.Dispose(); ownedFont = null; }
        base.Dispose(disposing);
    }
}
