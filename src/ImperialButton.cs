/*
 * Paints a flat button: it clears to BackColor, outlines the bounds in a fixed colour, and centres
 * the text in ForeColor, or in another fixed colour when disabled.
 */
using System.Drawing;
using System.Windows.Forms;

namespace OpenTIELauncher
{
    internal sealed class ImperialButton : Button
    {
        protected override void OnPaint(PaintEventArgs args)
        {
            args.Graphics.Clear(BackColor);
            using (Pen border = new Pen(Color.FromArgb(105, 119, 118)))
            {
                // Width - 1 and Height - 1 keep the outline's right and bottom edges inside the
                // control.
                args.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            }
            TextRenderer.DrawText(
                args.Graphics, Text, Font, ClientRectangle,
                Enabled ? ForeColor : Color.FromArgb(180, 190, 187),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
