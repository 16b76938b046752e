/*
 * Holds the plot's coordinate state: horizontal and vertical offsets, minor and major tick sizes,
 * the width and height now shown, and the drawing area size copied from the main form at
 * construction. Writing Xoffset raises xChanged on every set, even when the value does not change.
 * fNearestAbove rounds a value up along a 1-2-5 step sequence, the scale that the minor tick space
 * limits refer to.
 */
using System;
using System.Linq;
using System.Drawing;

namespace Monitor
{
    public class CoordSys
    {
        #region variables
        public const long maxX = 1000000000L;//0-999999999 ms 0-11.6days
        public const long maxY = int.MaxValue;

        int x_offset;//start x
        public int y_offset;
        public int minor_tick_size;
        public int major_tick_size;

        public int width;//width shown now
        public int height;//current Y scope
        public Size dr_sz;//size of drawings area

        public float zoom_step;
        public float min_minor_tick_space;//разряд с шагом в 1-2-5
        public float max_minor_tick_space;
        #endregion

        #region properties and events
        public int Xoffset
        {
            get { return x_offset; }
            set
            {
                x_offset = value;
                if (xChanged != null)
                    xChanged(this, EventArgs.Empty);
            }
        }
        public event Action<object, EventArgs> xChanged;
        #endregion
        #region methods
        public CoordSys(int X_offset, int Yoffset, int MinorTickSize, int MajorTickSize, Monitor MainForm)
        {
            x_offset = X_offset;
            y_offset = Yoffset;
            minor_tick_size = MinorTickSize;
            major_tick_size = MajorTickSize;
            height = width = 0;

            zoom_step = 0.25f;
            min_minor_tick_space = 3;
            max_minor_tick_space = 8;

            // Size is a struct, so dr_sz keeps the form size from construction time and does not
            // follow later resizes by itself.
            dr_sz = MainForm.Size;
            MainForm.ResizeEnd += new EventHandler(MainForm_Resize);
        }

        void MainForm_Resize(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Expects a positive v, since Log10 of zero or a negative number is not finite. Example: v
        /// = 37 gives exponent 1, decade 10 and leading digit 3, so the result is 50; v = 7 gives
        /// leading digit 7 and returns 10.
        /// </summary>
        public float fNearestAbove(float v)//gives nearest not smallerf from 1-2-5 seqence
        {
            int exponent = (int)Math.Floor(Math.Log10(v));//power of ten
            float decade = (float)Math.Pow(10, exponent);//ceil for v
            int leadingDigit = (int)(v / decade);//must be 1..5..9+
            if (leadingDigit == 0) return decade;//ceil is 1 * 10^exponent
            else
                if (leadingDigit < 2) return 2 * decade;// ceil  2*10^exponent
                else
                    if (leadingDigit < 5) { return 5 * decade; } //ceil 5* 10^exponent
                    else
                    {
                        return 10 * decade;// ceil 10*10^exponent
                    }
        }
        #endregion
    }
}
