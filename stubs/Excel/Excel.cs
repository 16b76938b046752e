// Stand-in for the Office Excel interop assembly (Microsoft.Office.Interop.Excel), which is not
// served here. It has only the members that src/excel.cs calls: a workbook keeps the cells written
// through ranges, and SaveAs writes them to the named file as tab-separated lines, row by row.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        public Workbooks Workbooks { get; } = new Workbooks();
        public void Quit() { }
    }

    public class Workbooks
    {
        public Workbook Add(object Template)
        {
            return new Workbook();
        }
    }

    public class Workbook
    {
        public Sheets Worksheets { get; } = new Sheets();

        public void SaveAs(object Filename)
        {
            var cells = ((Worksheet)Worksheets[1]).cells;
            int rows = cells.Count == 0 ? 0 : cells.Keys.Max(k => k.Item1);
            int cols = cells.Count == 0 ? 0 : cells.Keys.Max(k => k.Item2);
            var lines = new List<string>();
            for (int r = 1; r <= rows; r++)
            {
                var row = new string[cols];
                for (int c = 1; c <= cols; c++)
                {
                    object v;
                    row[c - 1] = cells.TryGetValue(Tuple.Create(r, c), out v) && v != null ? v.ToString() : "";
                }
                lines.Add(string.Join("\t", row));
            }
            File.WriteAllLines((string)Filename, lines);
        }

        public void Close(object SaveChanges, object Filename, object RouteWorkbook) { }
    }

    public class Sheets
    {
        private readonly Worksheet sheet = new Worksheet();

        /// <summary>One sheet, at index 1.</summary>
        public object this[object Index]
        {
            get
            {
                if ((int)Index != 1)
                    throw new ArgumentOutOfRangeException("Index");
                return sheet;
            }
        }
    }

    public class Worksheet
    {
        internal readonly Dictionary<Tuple<int, int>, object> cells = new Dictionary<Tuple<int, int>, object>();

        /// <summary>The rectangle from Cell1 to Cell2, both in A1 form ("B3").</summary>
        public Range get_Range(object Cell1, object Cell2)
        {
            return new Range(this, Cell((string)Cell1), Cell((string)Cell2));
        }

        static Tuple<int, int> Cell(string a1)
        {
            int i = 0, col = 0;
            for (; i < a1.Length && char.IsLetter(a1[i]); i++)
                col = col * 26 + char.ToUpperInvariant(a1[i]) - 'A' + 1;
            return Tuple.Create(int.Parse(a1.Substring(i)), col);
        }
    }

    public class Range
    {
        private readonly Worksheet sheet;
        private readonly Tuple<int, int> from, to;

        internal Range(Worksheet Sheet, Tuple<int, int> From, Tuple<int, int> To)
        {
            sheet = Sheet;
            from = From;
            to = To;
        }

        /// <summary>Writes the value to every cell of the range.</summary>
        public object Value2
        {
            set
            {
                for (int r = from.Item1; r <= to.Item1; r++)
                    for (int c = from.Item2; c <= to.Item2; c++)
                        sheet.cells[Tuple.Create(r, c)] = value;
            }
        }
    }
}
