using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

namespace Monitor
{
    /// <summary>
    /// One trace: samples of one Modbus register. Its min and max are shared with every trace in
    /// the same ModGraphGroup.
    /// </summary>
    [Serializable]
    public class ModGraphic
    {
        #region variables
        ushort mod_reg;//modbus register address
        ModGraphGroup group;//for default ordinate

        string name;
        Color color;

        /// <summary>
        /// Samples are appended in arrival order; the lookups below do not sort.
        /// </summary>
        List<ModGraphItem> data;//stored data
        bool autoscale;
        #endregion

        #region properties
        public Color GraphColor
        {
            get { return color; }
            set { color = value; }
        }
        public ushort ModbusReg
        {
            get { return mod_reg; }
            set { mod_reg = value; }
        }
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        public bool Autoscale
        {
            get { return autoscale; }
            set { autoscale = value; }
        }
        #endregion
        #region methods
        public ModGraphic(ushort ModbusRegister, Color GraphColor, string Name, bool Autoscale, ModGraphGroup Group)
        {
            data = new List<ModGraphItem>();

            mod_reg = ModbusRegister;
            color = GraphColor;
            name = Name;
            autoscale = Autoscale;
            group = Group;

            //событие
            group.MinMaxChangedEvent += new EventHandler(group_MinMaxChangedEvent);
        }

        void group_MinMaxChangedEvent(object sender, EventArgs e)
        {
        }
        public void vSetValue(long TimeStamp,int Value)//добавляет новый элемент когда получено новое значение 
        {
            bool bGroupChanged = false;
            // The first sample of the group seeds both bounds and marks it initialised; seeding
            // raises no event.
            if ((data.Count == 0) && (!group.MinMaxInited))
            {//data начально пустая, min и max не определенены
                group.Max = group.Min = Value;
                group.MinMaxInited = true;
            }
            else
            {
                if (Value > group.Max)
                { group.Max = Value; bGroupChanged = true; }
                if (Value < group.Min)
                { group.Min = Value; bGroupChanged = true; }
                // Bounds only ever widen. The event fires once per sample, even when both bounds
                // move.
                if (bGroupChanged)
                    group.OnMinMaxChangedEvent();
            }
            data.Add(new ModGraphItem(TimeStamp, Value, new Point(0, 0)));
        }
        /// <summary>
        /// Exact timestamp returns the stored value. Before the first sample it returns the first
        /// value, after the last sample the last value, and with no data 0.
        /// </summary>
        public int iGetValueAtTime(long Time)//возвращает интерполированное значение
        {
            ModGraphItem CurrGraphItem,LastDataItem,NextDataItem;
            long v1, v2;
            long t1, t2;
            //ищу есть ли в тех информации найденой по времени
            CurrGraphItem = data.Find(m => m.time == Time);
            if (CurrGraphItem == null)//опрашиваемое время не совпадает с метками msg_id
            {//ищу метки прошлого и будущего
                NextDataItem = data.FirstOrDefault(m => m.time > Time);
                LastDataItem = data.LastOrDefault(m => m.time < Time);
                if (LastDataItem == null)
                {//метки прошлого нет
                    if (NextDataItem == null)
                    { return 0; }//если и не найден и тот и другой, то писать 0
                    else//найден только след
                    { return NextDataItem.value; }//отдаем его себе
                }
                else
                {
                    if (NextDataItem == null)
                    { return LastDataItem.value; }//найден только прошлый
                    else
                    {//если оба найдены, то вычисляем и их
                        v1 = LastDataItem.value;
                        v2 = NextDataItem.value;
                        t1 = LastDataItem.time;
                        t2 = NextDataItem.time;

                        // Example: (t1=100, v1=10), (t2=200, v2=30), Time=150 gives
                        // (10*50+30*50)/100 = 20. Products are in long to avoid int overflow. t2 >
                        // Time > t1 by the searches above, so the divisor is positive; the result
                        // truncates toward zero.
                        return (int)((v1 * (t2 - Time) + v2 * (Time - t1)) / (t2 - t1));//v(t, t1, t2, v1, v2)
                    }
                }
            }
            else
            { return CurrGraphItem.value; }//если найдено значение по таймстемпу, то возвращаем его
        }
        #endregion
    }

    //class for drawing info
    public class ModGraphItem
    {
        public int value;
        public long time;
        //store graphics info
        public Point pnt;

        public ModGraphItem(long TimeStamp, int Value, Point p)
        {
            value = Value;
            time = TimeStamp;
            pnt = p;
        }
    }

    //class for default value ordinate
    public class ModGraphGroup
    {
        #region variables
        int minimum;
        int maximum;
        public bool MinMaxInited;
        public Graphics gr;
        #endregion
        #region properties
        public int Min { get { return minimum; } set { minimum = value; } }
        public int Max { get { return maximum; } set { maximum = value; } }
        #endregion
        #region events
        public event EventHandler MinMaxChangedEvent;
        #endregion
        #region methods
        public ModGraphGroup(Graphics Graph)
        {
            gr = Graph;
            MinMaxInited = false;
        }
        public virtual void OnMinMaxChangedEvent()
        {
            if (MinMaxChangedEvent != null)
                MinMaxChangedEvent(this, new EventArgs());
        }
        #endregion
    }
}
