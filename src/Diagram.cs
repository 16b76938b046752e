/*
 * Plots one curve of periodically polled module values on the main form. The constructor hooks the
 * form's paint, mouse-move and refresh-timer events, along with axis, coordinate-system and
 * time-reset events. It also queues a ModRegPeriodic request whose results arrive in LowLevelData
 * as ModuleValue[] batches. On each timer tick RefreshLists drains that queue, merges each batch
 * into LstData by module number and rebuilds LstPnt: a baseline point followed by one point per
 * module. Axis events move those points, and MainForm_Paint draws them. Painting, rescaling and
 * mouse hit-testing all rely on LstPnt[k] pairing with LstData[k-1].
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Windows.Forms;
using System.Drawing;

namespace Monitor
{
    [Serializable]
    public class Diagram
    {
        // Отрисованные элементы
        private int MaxY, MinY;

        // Хранение данных
        private ConcurrentQueue<ModuleValue[]> LowLevelData;
        private List<ModuleValue> LstData;          // Исходный набор данных
        private List<Point> LstPnt;                 // Координаты элементов графика

        // Оси
        private Abscissa a;
        private Ordinate o;
        private Pen pen;
        /// <summary>
        /// Shared by all instances and raised by 0.2 after each construction, so the first
        /// diagram's pen is darkened by 1.2, the second by 1.4, and so on.
        /// </summary>
        static private float fColorDarkness = 1.2f;


        // Перерисовка
        private Action<Rectangle> Invalidate;
        private Action InvalidateAll;
        /// <summary>
        /// Set by a time reset and consumed on the next timer tick, where the lists are actually
        /// cleared.
        /// </summary>
        private Boolean bClearTheData = false;
        public Boolean bMouseOver = false;
        /// <summary>
        /// Form client area with X moved to the coordinate system's offset minus 35; its right edge
        /// bounds the partial repaints.
        /// </summary>
        private Rectangle ClientRect;

        public ModRegPeriodic mrp;

        // Опрашиваемые значения для отображения в ToolTip.Text
        public enum curMouseValues { VAL1, VAL2, VAL3, SUM, TIME, IP, STATUS };
        /// <summary>
        /// Indexed by curMouseValues, so the enum order fixes the slot of each hint value.
        /// </summary>
        public object[] curValues = new object[7];


        /// <summary>
        /// When false, each new value replaces the stored one; true or null keeps the element-wise
        /// maximum instead, since null == false is false.
        /// </summary>
        private Boolean? bMAX = false;
        public Diagram(Monitor MainForm, Abscissa A, Ordinate O, CoordSys cs, DispatchKey dk, List<byte[]> Reg, int RefreshTime, System.Drawing.Color diagramColor)
        {
            bMAX = dk.bMaxVals;
            ClientRect = MainForm.ClientRectangle;
            ClientRect.X=cs.Xoffset - 35;

            a = A;
            o = O;
            LstData = new List<ModuleValue>();
            LstPnt = new List<Point>();
            LowLevelData = new ConcurrentQueue<ModuleValue[]>();

            // Функции перерисовки
            MainForm.Paint += new PaintEventHandler(MainForm_Paint);
            MainForm.MouseMove += new MouseEventHandler(MainForm_MouseMove);

            // Pending batches become points on the refresh timer, not as they arrive.
            MainForm.tmr_refresh.Tick += new EventHandler(RefreshLists);

            a.ScaleChanged += new Action<object, EventArgs>(xChanged);
            // An X offset change goes to yChanged, which recomputes Y values and repaints the
            // curve's span.
            a.OffsetChanged += new Action<object, EventArgs>(yChanged);
            o.ScaleChanged += new Action<object, EventArgs>(yChanged);

            MainForm.comm.TimeReset += new Action(comm_TimeReset);
            cs.xChanged += new Action<object, EventArgs>(xChanged);

            pen = new Pen(ControlPaint.Dark(diagramColor, fColorDarkness));

            // Goes through the color setter, which calls vInvalidateThisGraphic; with no points
            // yet, nothing is invalidated.
            color = pen.Color;
            fColorDarkness += 0.2f;

            Invalidate = new Action<Rectangle>(MainForm.Invalidate);
            InvalidateAll = new Action(MainForm.Invalidate);

            // The request writes its results into LowLevelData, which RefreshLists later drains.
            mrp = new ModRegPeriodic(dk, Reg, RefreshTime, LowLevelData);
            MainForm.comm.RequestPeriodic.Enqueue( mrp );

            bClearTheData = false;
        }


        /// <summary>
        /// Only flags the reset; the next RefreshLists call invalidates the old curve and empties
        /// both lists.
        /// </summary>
        private void comm_TimeReset()
        {
            bClearTheData = true;
        }

        // Перерасчет координат массива данных Ординат здесь
        private void RefreshLists(object sender, EventArgs e)
        {
            // The old area is invalidated before the lists are cleared because
            // vInvalidateThisGraphic needs the existing points to size its rectangle. Batches
            // still queued are left for the next tick.
            if (bClearTheData)
            {
                bClearTheData = false;
                vInvalidateThisGraphic();
                LstPnt.Clear();
                LstData.Clear();
                return;
            }

            if (LowLevelData.Count == 0)
                return;
                
            Point _last = new Point();
            int localMax = 0;
            int localMin = 0;
            // Seeds the local range from the last plotted point so a new batch's extremes are
            // compared with it.
            if (LstPnt.Count > 0)
            {
                _last = LstPnt[LstPnt.Count - 1];
                localMax = localMin = _last.Y;
            }

            Boolean bData_Are_Null = false;
             // Each batch rebuilds the whole point list from scratch in _tmp, so only the last
             // batch drained on this tick ends up in LstPnt.
             while (LowLevelData.Count > 0)
            {
                List<Point> _tmp = new List<Point>() { };
                int i = 0;
                ModuleValue[] mv;
                LowLevelData.TryDequeue(out mv);

                for (; i < mv.Length; i++)
                {
                    // Entries are matched by iMNum; an unseen module number is appended, so
                    // LstData order follows first appearance.
                    var _mdv = LstData.Find(m => m.iMNum == mv[i].iMNum);
                    int index = LstData.IndexOf(_mdv);

                    if (_mdv == null)
                    {
                        LstData.Add(mv[i]);
                    }
                    else
                    {
                        if (bMAX == false)
                        {
                            // A value turning null or non-null changes the marker drawn for that
                            // point, so it forces a full repaint below even when the point did not
                            // move.
                            if (mv[i].value == null && LstData[index].value != null ||
                                mv[i].value != null && LstData[index].value == null)
                                bData_Are_Null = true;

                            LstData.Remove(LstData[index]);
                            LstData.Insert(index, mv[i]);
                        }
                        else
                        {
                            // Keeps the larger iMNum, iSum and each larger value element; for
                            // example, stored values {3,7} and new {5,2} give {5,7}. A null new
                            // value keeps the stored array, and a null stored value takes the new
                            // one. The loop runs over the new array's length, so the stored array
                            // must be at least that long.
                            ModuleValue _Mv = mv[i];

                            _Mv.iMNum = LstData[index].iMNum < mv[i].iMNum ? mv[i].iMNum : LstData[index].iMNum;
                            _Mv.iSum = LstData[index].iSum < mv[i].iSum ? mv[i].iSum : LstData[index].iSum;

                            if (mv[i].value != null)
                            {
                                if (LstData[index].value != null)
                                {
                                    for (int j = 0; j < mv[i].value.Length; j++)
                                        _Mv.value[j] = LstData[index].value[j] < mv[i].value[j]
                                                        ? mv[i].value[j] : LstData[index].value[j];
                                }
                                else
                                {
                                    _Mv.value = mv[i].value;
                                }
                            }
                            else
                            {
                                _Mv.value = LstData[index].value;
                            }

                            LstData.Remove(LstData[index]);
                            LstData.Insert(index, _Mv);
                            // Writing the merged value back into the batch makes the point below
                            // use the maximum iSum.
                            mv[i] = _Mv;
                        }
                    }

                    // X comes from the position in the batch, counted from one so that time zero
                    // stays for the baseline; batch index 0 maps to iGetXFromTime(1). Y comes from
                    // iSum. The baseline at time 0 and value 0 is inserted once, ahead of the
                    // first new point, and a point equal to one already in _tmp is not added
                    // again.
                    Point _cur = new Point(a.iGetXFromTime(i + 1), o.iGetYfromVal(mv[i].iSum));
                    if (!_tmp.Contains(_cur))
                    {
                        Point _st = new Point(a.iGetXFromTime(0), o.iGetYfromVal(0));

                        if( !_tmp.Contains( _st ) )
                            _tmp.Add(_st);
                        _tmp.Add(_cur);
                    }

                    if (_tmp.Count == 1)
                    {
                        localMin = MinY = localMax = MaxY = _cur.Y;
                        _last = _cur;
                    }

                    else
                    {
                        // MinY and MaxY only widen while a tick runs; yChanged later recomputes
                        // them exactly from the current points.
                        if (MinY > _cur.Y)
                            MinY = _cur.Y;
                        if (MaxY < _cur.Y)
                            MaxY = _cur.Y;

                        if (localMin > _cur.Y)
                            localMin = _cur.Y;
                        if (localMax < _cur.Y)
                            localMax = _cur.Y;
                    }
                }

                // A repaint of the whole window is requested only when the number of points
                // changed, some point moved or a null state changed; otherwise the previous drawing
                // stays valid.
                if (LstPnt.Count > 0 && _tmp.Count > 0)
                    for (int k = 1; k < LstPnt.Count; k++)
                            if (LstPnt.Count != _tmp.Count || LstPnt[k] != _tmp[k] || bData_Are_Null)
                            {
                                InvalidateAll();
                                break;
                            }
                            
                // A first non-empty batch always needs a full repaint, since nothing was drawn
                // before.
                if (LstPnt.Count == 0 && _tmp.Count > 0)
                    InvalidateAll();

                // The new list replaces the old one as a whole, so a batch with fewer modules
                // leaves fewer points.
                LstPnt = _tmp;
            }
        }

        /// <summary>
        /// Recomputes Y for every point from iSum, with the baseline from zero, and leaves X as it
        /// is. It then invalidates the box spanning both the old and new vertical range between the
        /// first and last point, so the old and new curve are both repainted. The repaint is
        /// skipped when the box's right edge reaches ClientRect's right edge.
        /// </summary>
        private void yChanged(object arg1, EventArgs arg2)
        {
            if (LstPnt.Count < 1)
                return;

            // Taken before the points move so the old curve's area is part of the box; for
            // example, old Y 40..100 and new 60..150 give a box from 40 with height 110.
            int prevMax = LstPnt.Max(v => v.Y);
            int prevMin = LstPnt.Min(v => v.Y);

            int localMin, localMax;
            ModuleValue[] _Data;

            localMax = localMin = LstPnt[0].Y;
            _Data = LstData.ToArray();
            // Runs over LstPnt, which holds the baseline point and the last batch's points; a
            // batch may hold fewer modules than LstData.
            for (int i = 0; i < LstPnt.Count; i++)
            {
                Point _p = LstPnt[i];

                if (i == 0)
                    _p.Y = o.iGetYfromVal(0);
                else
                    _p.Y = o.iGetYfromVal(_Data[i - 1].iSum);

                if (localMax < _p.Y)
                    localMax = _p.Y;

                if (localMin > _p.Y)
                    localMin = _p.Y;

                LstPnt[i] = _p;
            }

            MaxY = localMax;
            MinY = localMin;

            int topY = Math.Min(prevMin, localMin);
            Rectangle rect = new Rectangle(LstPnt[0].X, topY, LstPnt[LstPnt.Count - 1].X - LstPnt[0].X, Math.Max(prevMax, localMax) - topY);

            if( ClientRect.X+ClientRect.Width > rect.X + rect.Width)
            Invalidate(rect);
        }

        private void vInvalidateThisGraphic()
        {
            if (LstPnt.Count > 0)
            {
                Rectangle _r;
                // Adds one pixel of margin on each side; for example, points from X 10 to 90 with
                // Y 20..80 give the rectangle (9, 19, 82, 62).
                _r = new Rectangle(LstPnt[0].X - 1, MinY - 1, LstPnt[LstPnt.Count - 1].X - LstPnt[0].X + 2, MaxY - MinY + 2);
                if( ClientRect.X+ClientRect.Width > _r.X + _r.Width)
                        Invalidate(_r);
            }
        }

        /// <summary>
        /// Moves each point except the baseline to the X of its module's iMNum, paired by index
        /// with LstData. Nothing is invalidated here.
        /// </summary>
        private void xChanged(object arg1, EventArgs arg2)
        {
            if (LstData.Count > 0 && LstPnt.Count > 0)
            {
                ModuleValue[] _v = LstData.ToArray();
                for (int i = 0; i < LstPnt.Count; i++)
                {
                    Point _p = LstPnt[i];

                    if (i > 0)
                        _p.X = a.iGetXFromTime(_v[i - 1].iMNum);

                    LstPnt[i] = _p;
                }
            }
        }

        // Основная перерисовка (лишнего не отображаем)
        private void MainForm_Paint(object sender, PaintEventArgs e)
        {
            Rectangle _r = e.ClipRectangle;

            int drX = _r.X;
            int drY = _r.Y;
            int drR = _r.Right;
            int drB = _r.Bottom;

            if (LstPnt.Count < 2)
                return;

            int start;
            int end;

            // When the first point lies left of the clip, Last finds the final point left of it so
            // the segment entering the clip is included; the end is chosen the same way on the
            // right.
            if (LstPnt[0].X >= drX)
                start = 0;
            else
                start = LstPnt.IndexOf(LstPnt.Last(v => v.X < drX));

            if (LstPnt[LstPnt.Count - 1].X <= drR)
                end = LstPnt.Count - 1;
            else
                end = LstPnt.IndexOf(LstPnt.First(v => v.X > drR));


            Point pre;

            pre = LstPnt[start++];

            for (int i = start; i <= end; i++)
            {
                Point cur = LstPnt[i];
                // Point i pairs with LstData[i-1] because point 0 is the baseline.
                ModuleValue _d = LstData[i - 1];

                // Points at or past the clip's right edge are skipped, together with the segment
                // leading to them.
                if (_r.X + _r.Width > cur.X)
                {
                    e.Graphics.DrawLine(pen, pre, cur);

                    // A null value is drawn as a larger black dot; other points get a small dot in
                    // the curve's color.
                    if (_d.value == null)
                    {
                        e.Graphics.DrawPie(Pens.Black, cur.X - 3, cur.Y - 3, 4, 4, 0, 360);
                        e.Graphics.FillPie(Brushes.Black, cur.X - 3, cur.Y - 3, 4, 4, 0, 360);
                    }
                    else
                    {
                        e.Graphics.DrawPie(pen, cur.X - 2, cur.Y - 2, 3, 3, 0, 360);
                        e.Graphics.FillPie(pen.Brush, cur.X - 2, cur.Y - 2, 3, 3, 0, 360);
                    }
                }
                pre = cur;
            }
        }

        /// <summary>
        /// Hit-tests the cursor against each module point. On a hit it fills curValues for the
        /// tooltip and sets bMouseOver; a miss clears bMouseOver but leaves curValues as they were.
        /// </summary>
        public virtual void MainForm_MouseMove( object sender, MouseEventArgs e)
        {
            if (LstPnt.Count < 1)
                return;

            // cnt starts at 1 to skip the baseline, pairing LstData[n] with LstPnt[n+1].
            int cnt = 1;
            
            foreach (var v in LstData)
            {
                // The last batch may have plotted fewer modules than LstData holds.
                if (cnt == LstPnt.Count)
                    break;
                Point _TmpPt = LstPnt[cnt];
                // The strict comparisons make a hit mean the cursor is within 4 pixels of the
                // point on both axes.
                int m = 5;

                if ((e.X - m < _TmpPt.X && e.X + m > _TmpPt.X && e.Y - m < _TmpPt.Y && e.Y + m > _TmpPt.Y))
                {
                    curValues[(int)curMouseValues.TIME] = v.iMNum;
                    curValues[(int)curMouseValues.SUM] = v.iSum;
                    curValues[(int)curMouseValues.STATUS] = v.status;

                    if (v.value != null)
                    {
                        // Only the first three elements are shown, so value must hold at least
                        // three.
                        curValues[(int)curMouseValues.VAL1] = v.value[0];
                        curValues[(int)curMouseValues.VAL2] = v.value[1];
                        curValues[(int)curMouseValues.VAL3] = v.value[2];
                    }
                    else
                    {
                        curValues[(int)curMouseValues.VAL1] = curValues[(int)curMouseValues.VAL2] = curValues[(int)curMouseValues.VAL3] = null;
                    }

                    // iMNum indexes the key's sList counting from one, so module 1 reads sList[0].
                    curValues[(int)curMouseValues.IP] = v.DK.sList[v.iMNum - 1];
                    bMouseOver = true;
                    return;
                }

                cnt++;
            }
            bMouseOver = false;
        }

        // Доступные наборы данных
        public System.Collections.Generic.List<ModuleValue> ListData
        { get { return LstData; } }

        // Свойства
        public System.Drawing.Color color
        {
            get { return pen.Color; }
            set
            {
                // Setting the color repaints the current curve area at once.
                pen.Color = value;
                vInvalidateThisGraphic();
            }
        }

        public string OrdinateName { get; set; }
        public string Name { get; set; }
    }
}
