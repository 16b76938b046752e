using System;
using System.Drawing;
using System.Windows.Forms;
namespace Monitor {
    /// <summary>
    /// Vertical axis drawn on the main form at coor.Xoffset, counterpart of Abscissa. Values are
    /// measured up from the abscissa line (coor.y_offset), so dragging that line moves them too; the
    /// mouse wheel over the axis zooms it.
    /// </summary>
    public class Ordinate
    {
        private float major_tick_space;
        private float val_per_div;
        private CoordSys coor;
        private Font font;
        private Pen p;
        public bool bMouseOver;
        private Action InvalidateAll;
        public event Action<object, EventArgs> ScaleChanged;

        public System.Drawing.Color color
        {
            get { return p.Color; }
            set
            {
                p.Color = value;
                InvalidateAll();
            }
        }

        /// <summary>
        /// With y_offset 400, val_per_div 10 and major spacing 50, the value 20 is at Y 300.
        /// </summary>
        public int iGetYfromVal(int Value)
        {
            return coor.y_offset - (int)(Value * major_tick_space / val_per_div);
        }

        public Ordinate(CoordSys Coord, Pen P, float ValuePerDiv, float MajorScale, Monitor MainForm)
        {
            p = P;
            coor = Coord;
            val_per_div = ValuePerDiv;
            major_tick_space = MajorScale;
            font = MainForm.Font;
            InvalidateAll = MainForm.Invalidate;
            MainForm.Paint += new PaintEventHandler(MainForm_Paint);
            MainForm.MouseMove += new MouseEventHandler(MainForm_MouseMove);
            MainForm.MouseWheel += MainForm_MouseWheel;
        }

        private void MainForm_MouseMove(object sender, MouseEventArgs e)
        {
            bMouseOver = Math.Abs(e.X - coor.Xoffset) < coor.minor_tick_size;
        }

        private void MainForm_MouseWheel(object sender, MouseEventArgs e)
        {
            if (!bMouseOver)
                return;
            // Each notch scales the minor spacing (a fifth of the major one) by (1 ± zoom_step).
            float change = e.Delta / SystemInformation.MouseWheelScrollDelta;
            float new_space = (float)(major_tick_space / 5 * Math.Pow(1 + Math.Sign(change) * coor.zoom_step, Math.Abs(change)));
            float newValPerDiv = val_per_div;
            // Outside the CoordSys limits the value per division moves along the 1-2-5 sequence
            // and the spacing by the same ratio, so the pixels per value unit stay the same.
            if (new_space < coor.min_minor_tick_space || new_space > coor.max_minor_tick_space)
            {
                float limit = new_space < coor.min_minor_tick_space ? coor.min_minor_tick_space : coor.max_minor_tick_space;
                newValPerDiv = coor.fNearestAbove(limit / new_space * val_per_div);
                new_space *= newValPerDiv / val_per_div;
            }
            // Values are whole numbers: zooming in stops where it would need less than one unit
            // per division, zooming out past 1e8 units per division.
            if (newValPerDiv < 1 || newValPerDiv > 1e+8f)
                return;
            val_per_div = newValPerDiv;
            major_tick_space = new_space * 5;
            if (ScaleChanged != null)
                ScaleChanged(this, EventArgs.Empty);
            InvalidateAll();
        }

        private void MainForm_Paint(object sender, PaintEventArgs e)
        {
            int half = coor.major_tick_size / 2;
            e.Graphics.DrawLine(p, coor.Xoffset, 0, coor.Xoffset, coor.height);
            // A tick and a label each major division above and below the abscissa line; the
            // abscissa's own line marks zero.
            int first = (int)Math.Floor((coor.y_offset - coor.height) / major_tick_space);
            int last = (int)Math.Floor(coor.y_offset / major_tick_space);
            for (int k = first; k <= last; k++)
            {
                if (k == 0)
                    continue;
                float y = coor.y_offset - k * major_tick_space;
                string s = ((int)(k * val_per_div)).ToString();
                SizeF size = e.Graphics.MeasureString(s, font);
                e.Graphics.DrawLine(p, coor.Xoffset - half, y, coor.Xoffset + half, y);
                e.Graphics.DrawString(s, font, p.Brush, coor.Xoffset - half - size.Width, y - size.Height / 2);
            }
        }
    }
}
