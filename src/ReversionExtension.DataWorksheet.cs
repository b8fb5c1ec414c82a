using System;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelAddIn_Visio
{
    partial class ReversionExtension
    {
        /// <summary>
        /// The data sheet that a history log row names: the workbook in column C and the worksheet in
        /// column D. Null when that workbook or sheet is not open.
        /// </summary>
        private Excel.Worksheet getDataWorksheet(Excel.Worksheet histSheet, int row)
        {
            String bookName = histSheet.Range["C" + row, "C" + row].Formula;
            String sheetName = histSheet.Range["D" + row, "D" + row].Formula;
            foreach (Excel.Workbook book in applicationObject.Workbooks)
            {
                if (book.Name.Equals(bookName))
                {
                    foreach (Excel.Worksheet sheet in book.Worksheets)
                    {
                        if (sheet.Name.Equals(sheetName))
                            return sheet;
                    }
                }
            }
            return null;
        }
    }
}
