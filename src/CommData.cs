using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Monitor
{
    /// <summary>
    /// Readings of one module in one pass: value holds one entry per command line, or null when
    /// the module did not answer.
    /// </summary>
    public class ModuleValue
    {
        public DispatchKey DK;
        public int iMNum;//module number, from 1
        public int[] value;
        public string status;
        public int iSum;//sum of value, 0 when value is null

        public ModuleValue(DispatchKey dk, int MNum, int[] Value, string Status)
        {
            DK = dk;
            iMNum = MNum;
            value = Value;
            status = Status;
            iSum = Value == null ? 0 : Value.Sum();
        }
    }

    /// <summary>
    /// Keys the result queue of one periodic request; compared by reference, so each diagram has
    /// its own.
    /// </summary>
    public class DispatchKey
    {
        public string[] sList;//module addresses
        public bool? bMaxVals;//true: read every module, false: hand on the same pass's readings, null: Modbus TCP

        public DispatchKey(string[] List, bool? MaxVals)
        {
            sList = List;
            bMaxVals = MaxVals;
        }
    }

    /// <summary>
    /// Request for periodic reads: the polling thread enqueues each pass's readings into Result.
    /// </summary>
    public class ModRegPeriodic
    {
        public DispatchKey DK;
        public List<byte[]> Reg;//telnet command lines
        public int RefreshInterval;//ms
        public ConcurrentQueue<ModuleValue[]> Result;

        public ModRegPeriodic(DispatchKey dk, List<byte[]> Regs, int RefreshTime, ConcurrentQueue<ModuleValue[]> Res)
        {
            DK = dk;
            Reg = Regs;
            RefreshInterval = RefreshTime;
            Result = Res;
        }
    }

    /// <summary>
    /// Schedule entry of the polling thread: due when TimeLeft (ms) reaches zero, so a new one is
    /// read at once.
    /// </summary>
    public class RegWork
    {
        public DispatchKey DK;
        public int Period;
        public List<byte[]> Reg;
        public int TimeLeft;

        public RegWork(DispatchKey dk, int period, List<byte[]> Regs)
        {
            DK = dk;
            Period = period;
            Reg = Regs;
            TimeLeft = 0;
        }
    }

    public class ModWrite
    {
        public ushort modul;
        public ushort register;
        public ushort[] value;
        public bool bReady;

        public ModWrite(ushort Modul, ushort Reg, ushort[] Val)
        {
            modul = Modul;
            register = Reg;
            value = Val;
        }
    }

    public class ModRead
    {
        public ushort modul;
        public ushort register;
        public ushort NumRegs;
        public int[] Res;

        public ModRead(ushort Modul, ushort Reg, ushort Num)
        {
            modul = Modul;
            register = Reg;
            NumRegs = Num;
        }
    }

    public class RegValues
    {
    }

    public class CommLowLevel
    {
    }
}
