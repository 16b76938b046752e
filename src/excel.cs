/*
 * Exports lists of module readings to an Excel workbook through Office interop on a separate
 * thread, off the UI thread. The constructor stores the lists, file name, progress bar and button,
 * then starts WriteinExlFile at once. That thread disables the button and shows the bar, writes
 * each list cell by cell with vWriteRow and sCellName, and saves. It then hides the bar and
 * re-enables the button. UpdatePB carries every control change to the UI thread, and the Excel
 * process is closed only in the finalizer.
 */
using System;
using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;
using System.Windows.Forms;
using System.Threading;

namespace Monitor
{
    public partial class excel
    {
        Excel.Application xlApp;
        Excel.Workbook xlWorkbook;
        Excel.Sheets xlSheets;
        Excel.Worksheet excelWorksheet;
        Excel.Range workSheet_range;

        private List<ModuleValue>[] LD;
        private string sFileName;

        ProgressBar pb;
        Button btn;

        //цель в 2 поток выполнения и отображении прогрессбара
        public excel(List<ModuleValue>[] ld, string FileName,ProgressBar PB, Button BTN)
        {
            pb = PB;
            btn = BTN;

            LD = ld;
            sFileName = FileName;
            Thread t = new Thread(new ThreadStart(WriteinExlFile));
            t.Start();//start thread
        }
        /// <summary>
        /// Runs at garbage collection, not when writing ends; the empty catch covers cases such as
        /// the workbook never having been created.
        /// </summary>
        ~excel()
        {//close excel when finish
            try
            {
                xlWorkbook.Close(System.Type.Missing,
                System.Type.Missing,
                System.Type.Missing);
                xlApp.Quit();
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// Writes a header row, then a row per module of each list in LD, each list in its own
        /// block of columns beside the one before, and saves the workbook under sFileName.
        /// </summary>
        private void WriteinExlFile()
        {
            // UpdatePB codes: for the button, 101 disables it and 102 enables it; for the bar, 101
            // hides it, 102 shows it and any other value becomes the bar's Value.
            UpdatePB(btn, 101);
            UpdatePB(pb, 102);
            try
            {
                xlApp = new Excel.Application();
                xlWorkbook = xlApp.Workbooks.Add(System.Type.Missing);
                xlSheets = xlWorkbook.Worksheets;
                excelWorksheet = (Excel.Worksheet)xlSheets[1];
                string[] header = { "Module", "IP", "VAL1", "VAL2", "VAL3", "SUM", "STATUS" };
                int iRows = 0, iWritten = 0;
                // Total row count across all lists, the denominator for the percentage.
                foreach (var l in LD)
                    iRows += l.Count;
                for (int d = 0; d < LD.Length; d++)
                {
                    // Each list gets its own block of seven columns: list 0 starts at column A,
                    // list 1 at column H (zero-based 7).
                    int iCol = d * header.Length;
                    vWriteRow(iCol, 1, header);
                    for (int r = 0; r < LD[d].Count; r++)
                    {
                        ModuleValue mv = LD[d][r];
                        // iMNum is used as a 1-based index into DK.sList, so module 1 takes the
                        // first name.
                        object[] row = { mv.iMNum, mv.DK.sList[mv.iMNum - 1], null, null, null, mv.iSum, mv.status };
                        if (mv.value != null)//VAL1..VAL3 stay empty for a module that did not answer
                            for (int k = 0; k < 3; k++)
                                row[2 + k] = mv.value[k];
                        vWriteRow(iCol, r + 2, row);
                        // Integer percentage after counting this row: 3 of 8 rows gives 300 / 8 =
                        // 37.
                        UpdatePB(pb, 100 * ++iWritten / iRows);
                    }
                }
                xlWorkbook.SaveAs(sFileName);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("excel: " + e.Message);
            }
            // Reached after both success and a caught failure, so the bar is hidden and the button
            // re-enabled either way.
            UpdatePB(pb, 101);
            UpdatePB(btn, 102);
        }
        private void vWriteRow(int iCol, int iRow, object[] Values)
        {
            for (int c = 0; c < Values.Length; c++)
            {
                // A range from a cell to itself addresses that single cell.
                workSheet_range = excelWorksheet.get_Range(sCellName(iCol + c, iRow), sCellName(iCol + c, iRow));
                workSheet_range.Value2 = Values[c];
            }
        }
        private delegate void SetText(object Obj, int iValue);
        /// <summary>
        /// On the wrong thread it calls itself again through Control.Invoke, which blocks the
        /// writer until the UI thread has applied the change.
        /// </summary>
        private void UpdatePB(object Obj, int iValue)
        {
            if (Obj == pb)
            {
                if (pb.InvokeRequired)
                {
                    SetText d = new SetText(UpdatePB);
                    pb.Invoke(d, new object[] { Obj, iValue });
                }
                else
                {
                    if (iValue == 101)
                    {
                        pb.Visible = false;
                        pb.Invalidate();
                    }
                    if (iValue == 102) pb.Visible = true;
                    if ((iValue != 101) && (iValue != 102) ) pb.Value = iValue;
                }
            }
            if (Obj == btn)
            {
                if (btn.InvokeRequired)
                {
                    SetText d = new SetText(UpdatePB);
                    btn.Invoke(d, new object[] { Obj, iValue });
                }
                else
                {
                    if (iValue == 101) btn.Enabled = false;
                    if (iValue == 102) btn.Enabled = true;
                }
            }
        }
        /// <summary>
        /// Turns a zero-based column and a row into an A1-style cell name; row 0 gives letters
        /// only. Example: column 52 loses 26 twice, leaving 0 with count 1, so the name is B then
        /// A, "BA"; column 7 with row 1 gives "H1".
        /// </summary>
        private string sCellName(int iColumn, int iRow)
        {//function for header of file
            //iRow - row number
            //0 чтобы написать просто буквы
            string result = "";
            char ch = 'A';
            char chLast;
            char chFirst;
            int i = iColumn;
            int count = -1;

            while (iColumn > 25)
            {
                iColumn = iColumn - 26;
                count++;
            }

            chLast = (char)(ch + iColumn);
            chFirst = (char)(ch + count);

            if (i < 26)
            {
                result = string.Format("{0}{1}", chLast, iRow);
            }
            else
            {
                result = string.Format("{0}{1}{2}", chFirst, chLast, iRow);
            }
            if (iRow  == 0)
            {
                if (i < 26)
                {
                    result = string.Format("{0}", chLast);
                }
                else
                {
                    result = string.Format("{0}{1}", chFirst, chLast);
                }
            }
            return result;
        }
    }
}
