/*
 * Draws a horizontal value axis on the Monitor form, with ticks, grid lines and integer labels at
 * major divisions, and lets the user drag the axis up or down and zoom it with the mouse wheel
 * while the pointer is near it. The constructor hooks the form's paint, mouse and resize events.
 * Each change to spacing, value per division or axis position invalidates the whole form, so Paint
 * redraws from the new state. Axis geometry lives in the shared CoordSys: Xoffset is where value
 * zero sits and y_offset is the axis height. ScaleChanged and OffsetChanged tell other code when
 * spacing or position changed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace Monitor {
    public class Abscissa
    {
        /// <summary>
        /// Pixels between minor ticks; both setters keep major spacing at five times this.
        /// </summary>
        private float major_tick_space;
        private float minor_tick_space;
        /// <summary>
        /// Value added per major division; labels step by this amount.
        /// </summary>
        private float val_per_div;
        public float fGridIntensity { get; set; }
        public SizeF MaxTextSize;
        private CoordSys coor;
        private Font font;
        private Pen p;
        public bool bMouseOver;

        /// <summary>
        /// Value at the right edge of the form. With width 850, Xoffset 50, ValPerDiv 10 and major
        /// spacing 100 it is 80; MinValue, at x = 0, is then -5. Both are measured to size the
        /// widest label.
        /// </summary>
        int MaxValue { get { return (int)(ValPerDiv * (coor.width - coor.Xoffset )  /major_tick_space); } }
        int MinValue { get {return (int) ( -ValPerDiv * coor.Xoffset /major_tick_space); } }
        private bool bMoving;
        private Action InvalidateAll;
        public event Action<object, EventArgs> ScaleChanged;
        public event Action<object, EventArgs> OffsetChanged;
        private float ValPerDiv
        {
            get { return val_per_div; }
            // The value range changed, so the widest label is measured again; a scratch bitmap
            // supplies a Graphics outside painting.
            set { if(val_per_div != value) {
                    val_per_div = value;
                    InvalidateAll();
                    using (Bitmap bmp = new Bitmap(100,50))
                    using (Graphics g = Graphics.FromImage(bmp))
                        vSetMaxValLength(g);
                }
            }
        }
        private float MinorTickSpace {
            get { return minor_tick_space; }
            set { if(value != minor_tick_space) {
                    minor_tick_space = value;
                    // Major spacing follows at five minor ticks, and ScaleChanged fires only when
                    // the value really changes.
                    major_tick_space = value*5;
                    if(ScaleChanged != null) {
                        ScaleChanged(this, EventArgs.Empty);
                    }
                    InvalidateAll();
                }
            }
        }
        private float MajorTickSpace {
            get { return major_tick_space; }
            set { if(value != major_tick_space) {
					minor_tick_space = value/5f;
                    major_tick_space = value;
                    if(ScaleChanged != null) {
                        ScaleChanged(this, EventArgs.Empty);
                    }
                    InvalidateAll();
                }
            }
        }
        /// <summary>
        /// Inverse of iGetXFromTime. With Xoffset 50, val_per_div 10 and major spacing 100, X = 250
        /// gives 20.
        /// </summary>
        public int iGetTimeFromX(int X) {
            return (int)((X - coor.Xoffset) * val_per_div / major_tick_space);
		}

		/// <summary>
		/// Truncates to whole pixels: Time 20 with major spacing 100 and val_per_div 10 gives 200,
		/// and Xoffset is added to that.
		/// </summary>
		public int iGetXFromTime(long Time)
        {
			return (int)(Time * major_tick_space / val_per_div) + coor.Xoffset;
		}
        
		public Abscissa (CoordSys Coord, Pen P, float ValuePerDiv, float MajorScale, Monitor MainForm)
        {
            p = P;
            coor = Coord;
            MainForm.Resize += new EventHandler(MainForm_Resize);
            MainForm.MouseDown += new MouseEventHandler(MainForm_MouseDown);
            MainForm.MouseUp += new MouseEventHandler(MainForm_MouseUp);
            MainForm.MouseMove += new MouseEventHandler(MainForm_MouseMove);
            MainForm.Paint += new PaintEventHandler(MainForm_Paint);
            MainForm.MouseWheel += MainForm_MouseWheel;
            font = MainForm.Font;
            // InvalidateAll and font must be set before the two setters below, because both
            // setters call InvalidateAll and ValPerDiv measures labels with font.
            InvalidateAll = MainForm.Invalidate;
            MajorTickSpace = MajorScale;
            ValPerDiv = ValuePerDiv;
            bMouseOver = bMoving = false;
            fGridIntensity = 1.2f;
            using (Graphics g = MainForm.CreateGraphics())
                vSetMaxValLength(g);
        }
        private void MainForm_MouseWheel(object sender, MouseEventArgs e) {
            if(bMouseOver) {
                // Integer division of the wheel delta: 120 gives one notch and -240 gives -2,
                // while a partial 60 gives 0, which leaves the spacing unchanged.
                float change = e.Delta / SystemInformation.MouseWheelScrollDelta;
                // Each notch multiplies the spacing by 1 plus or minus zoom_step; with a step of
                // 0.1, one notch up scales it by 1.1 and two notches down by 0.81.
                float new_space = (float)(MinorTickSpace *  Math.Pow(1 + Math.Sign(change) * coor.zoom_step, Math.Abs(change)));
                if(new_space == 0) {
                    System.Diagnostics.Trace.WriteLine("absc1: new_space=0, chg=" + change.ToString());
                        return;
                }
				// Limits for the minor spacing: a major division must be at least 1.2 label widths
				// wide, and the upper limit is the larger of coor's maximum and 1.5 label widths.
				float min_space1 = MaxTextSize.Width * 1.2f / 5f;
				float min_space = min_space1 > coor.min_minor_tick_space ? min_space1 : coor.min_minor_tick_space;
				float max_space1 = MaxTextSize.Width * 1.5f / 5f;
				float max_space = coor.max_minor_tick_space > max_space1 ? coor.max_minor_tick_space : max_space1;
                //Если маштаб (в секундах) будет больше центрального самописца * 2^32, то мы получим переполнение и ошибку больше секунды
                //но лучше к этому не подходить!
                //десь контролируем переполнение типа int значений отдаваемых потребителю, но не контролируем  переполнения типа float 
                if(new_space < min_space) {
                    // Zooming out stops once the visible value range would exceed CoordSys.maxX.
                    if(coor.width / major_tick_space * val_per_div > CoordSys.maxX) {
                        return;
                    }
                    // Past the limit the division gets coarser instead. old is read before
                    // ValPerDiv changes it, and MinorTickSpace is scaled by new/old, so pixels per
                    // value unit stay what the wheel asked for. With new_space 8, old 10 and new
                    // 20, minor becomes 16 and major 80: 4 pixels per unit either way.
                    float newValPerDiv = coor.fNearestAbove(min_space / new_space * ValPerDiv);
                    float old = val_per_div;
                    ValPerDiv = newValPerDiv;
                    MinorTickSpace = new_space * newValPerDiv / old;
                } else if(new_space > max_space) {
                    // At one unit per division, zooming in stops once the spacing exceeds three
                    // times coor's maximum.
                    if(ValPerDiv == 1 && (new_space > coor.max_minor_tick_space*3))
                        return;
                    float newValPerDiv = coor.fNearestAbove(max_space / new_space * ValPerDiv);
                    float old = val_per_div;
                        ValPerDiv = newValPerDiv;
                    MinorTickSpace = new_space * newValPerDiv / old;
                } else
                    MinorTickSpace = new_space;
                System.Diagnostics.Trace.WriteLine("new_tick_space=" + new_space.ToString() + " ValPerDiv=" + ValPerDiv.ToString() + " MinorTickSpace=" + MinorTickSpace);
                InvalidateAll();
            }
        }
        private void vSetMaxValLength(Graphics g)
        {
            SizeF sizeMax = g.MeasureString(MaxValue.ToString(), font);
            SizeF sizeMin = g.MeasureString(MinValue.ToString(), font);
            MaxTextSize = (sizeMax.Width > sizeMin.Width) ? sizeMax : sizeMin;
        }
        private void MainForm_Paint(object sender, PaintEventArgs e)
        {
			// Keeps the shared CoordSys sized to the form before drawing.
			coor.width = ((Monitor)sender).Width;
			coor.height = ((Monitor)sender).Height;
            var r = e.ClipRectangle;
			// Widens the clip leftwards so drawing starts 35 pixels left of Xoffset.
			r.Width = e.ClipRectangle.Width - (coor.Xoffset - 35); 
            r.X = coor.Xoffset - 35;
			vDrawVerticalMarks(e.Graphics, p, r, coor.major_tick_size, major_tick_space, ValPerDiv);
            if(r.Width > 0 && r.Bottom > coor.y_offset)
				e.Graphics.DrawLine(p, r.X, coor.y_offset, r.Right, coor.y_offset);
			var FooterText = e.Graphics.MeasureString("Number Modules", font);
            // The footer is right-aligned 15 pixels from the edge and sits 15 pixels above the
            // axis.
            e.Graphics.DrawString("Number Modules", font, p.Brush, new PointF(coor.width - FooterText.Width - 15, coor.y_offset - 15));
		}

        private void MainForm_MouseMove(object sender, MouseEventArgs e)
        {
            
            // The axis counts as hovered when the pointer is within minor_tick_size pixels of it
            // vertically; this gates both wheel zoom and dragging.
            bMouseOver =  Math.Abs(e.Y - coor.y_offset) < coor.minor_tick_size;
            if(bMoving) {
                // Dragging moves the axis only within the form's height, and only when the
                // position actually changes.
                if((e.Y > 0) && (e.Y < coor.height) && (coor.y_offset != e.Y)) {
                    coor.y_offset = e.Y;
                    if(OffsetChanged != null) {
                        OffsetChanged(this, EventArgs.Empty);
                    }
                    InvalidateAll();
                }
            }
        }

        private void MainForm_MouseUp(object sender, MouseEventArgs e)
        {
            bMoving = false;
        }
        private void MainForm_MouseDown(object sender, MouseEventArgs e)
        {
            if(bMouseOver && e.Button == MouseButtons.Left)
                bMoving = true;
        }
        

        private void vDrawVerticalMarks(Graphics g, Pen p, Rectangle r, int size, float space, float? value)
        {
            // A null value draws bare ticks without grid lines or labels and ignores the label
            // size; a zero value draws nothing.
            if(value == 0) {
                System.Diagnostics.Trace.WriteLine("Value pre div = 0");
                return;
            }
			int width,height;
			if(value.HasValue) {
				width = (int)MaxTextSize.Width;
				height = (int)MaxTextSize.Height;
			} else {
				width = height = 0;
			}
			// Draws when the clip crosses the band around the axis and its labels, or when it has
			// any width at all.
			if((r.Y < (coor.y_offset + size / 2 + height/2) && r.Bottom > (coor.y_offset - size / 2)) || r.Width > 0) {
                var i = 0f;
                var brush = p.Brush;
                var lp = new Pen(ControlPaint.Light(p.Color, fGridIntensity));
				if(value.HasValue) {
					i = value.Value;
				}
				// The first tick sits one division right of Xoffset. The loop runs half a label
				// width past the clip, so a label that is partly cut off still gets drawn.
				for(var f = coor.Xoffset + space; f < r.Right + width / 2; f += space) {
                    var y = coor.y_offset - size / 2;
                    // Ticks, grid lines and labels appear only where the running value is whole,
                    // so a step such as 0.5 skips every other division.
                    if((int)i == i)
                        g.DrawLine(p, f, y, f, y + size);
                    if(value.HasValue) {
                        if((int)i == i)
                            g.DrawLine(lp, f, 0f, f, coor.height);
                        var s = ((int)i).ToString();
                        if((int)i == i)
                            g.DrawString(s, font, brush, f, y + size);
                        i += value.Value;
                    }
                }
                // The light grid pen is created on each paint and disposed here.
                lp.Dispose();
            }
        }
        private void MainForm_Resize(object sender, EventArgs e)
        {
            InvalidateAll();
        }


    }
}
