using System.Drawing;
using System.Windows.Forms;

namespace NANCSY
{
    // A check box drawn with a box that fills the control's height.
    public class BigCheckBox : CheckBox
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            int side = ClientSize.Height - 4;
            ControlPaint.DrawCheckBox(e.Graphics, 2, 2, side, side, Checked ? ButtonState.Checked : ButtonState.Normal);
        }
    }
}
