using System;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelAddIn_Visio
{
    class WorksheetUtilities
    {
        public static void copyWorksheetContents(Excel.Worksheet sourceWksht, Excel.Worksheet destWksht)
        {
            //save status quo row and column's according to values
            long lastRow = getLastRow(sourceWksht, Constants.HISTORY_START_ROW, Constants.HISTORY_COL_TOCHECK);
            // Column E has data only below row 2, so a result of 2 or less means there is nothing
            // to copy.
            if (lastRow > Constants.HISTORY_HEADING_ROW)
            {
                long lastCol = getLastColumn(sourceWksht, 1, Constants.HISTORY_HEADING_ROW);
                // The new block goes one row below the last filled cell in column E of the history
                // sheet.
                long nextRow = getLastRow(destWksht, Constants.HISTORY_START_ROW, Constants.HISTORY_COL_TOCHECK) + 1;
                Excel.Range cell = sourceWksht.Cells[Constants.HISTORY_START_ROW, 1];
                // Columns A through G (1-7) are copied with all formatting; the block starts at
                // row 3, so rows 1-2 are never copied.
                Excel.Range lastCell = sourceWksht.Cells[lastRow, Constants.HISTORY_COL_TIMESTAMP];
                Excel.Range range = sourceWksht.get_Range(cell, lastCell);

                range.Copy();
                Excel.Range paste_cell = destWksht.Cells[nextRow, 1];
                paste_cell.PasteSpecial(Excel.XlPasteType.xlPasteAll, Excel.XlPasteSpecialOperation.xlPasteSpecialOperationNone, System.Type.Missing, System.Type.Missing);

                //save formulas of workbook (non-visible columns w/ formulas)
                cell = sourceWksht.Cells[Constants.HISTORY_START_ROW, Constants.HISTORY_COL_USER];
                lastCell = sourceWksht.Cells[lastRow, lastCol];
                range = sourceWksht.get_Range(cell, lastCell);

                // Columns from H (8) to the last used column in row 2 carry formulas; only the
                // formula text is written, not values or formats.
                paste_cell = destWksht.Cells[nextRow, Constants.HISTORY_COL_USER];
                // The destination is resized to the source's shape so the Formula array assignment
                // fills cell for cell, e.g. rows 3-10 by H-K gives 8 x 4.
                paste_cell = paste_cell.get_Resize(range.Rows.Count, range.Columns.Count);
                paste_cell.Formula = range.Formula;
            }
        }

        /*************************************************
         * Find the last used row in a Worksheet
         *************************************************/
        public static long getLastRow(Excel.Worksheet wksht, long startingRow, long colToCheck)
        {
            long lastRow = 0;
            //Find the Last used Cell in the Worksheet
            Excel.Range lastCell = null;
            Excel.Range UsedRange = wksht.UsedRange;
            // The used range's last row, which is its row count only when it starts at row 1.
            lastRow = UsedRange.Row + UsedRange.Rows.Count - 1;
            lastCell = wksht.Cells[lastRow, colToCheck];
            // Walks upward while the checked cell is empty, stopping at startingRow even if that
            // cell is empty too.
            while (lastCell.Value2 == null && lastRow > startingRow)
            {
                lastRow = lastRow - 1;
                lastCell = wksht.Cells[lastRow, colToCheck];
            }
            return lastRow;
        }

        /*****************************************************
         * Determine if a viz worksheet exists
         *****************************************************/

        public static bool existsVizWorksheet(string worksheetName, Excel.Workbook workBook)
        {
            string name = "";
            foreach (Excel.Worksheet worksheet in workBook.Worksheets)
            {
                name = worksheet.Name;

                if (name.CompareTo(worksheetName) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /******************
         * Determine if history log worksheet exists (if it does, return that worksheet)
         * If it does not, return null
         ******************/
        public static Excel.Worksheet getHistoryWorksheet(string worksheetName, Excel.Workbook book)
        {
            string name = "";
            foreach (Excel.Worksheet wksht in book.Worksheets)
            {
                name = wksht.Name;
                //Note: The below ensures that if the worksheet is hidden/deleted, that a new one will be recreated
                //      I.e. -- if user puts in something such as "hi mom", then a history log worksheet name is now
                //              considered invalid and a new one is created
                if ((name.Contains("History Log")) || (name.Contains("Master History")))
                {
                    if (name.CompareTo(worksheetName) == 0)
                    {
                        return wksht;
                    }
                }
            }
            return null;
        }

        /********************
         * Convert Column letter to a number
         ********************/
        public static int colLetterToNum(string currentVersion)
        {
            // An empty string returns 11 rather than 0.
            int ret_val = 11; //Currently, start column is "K".  This is column 11.

            if (!currentVersion.Equals(""))
            {
                ret_val = 0; //If passed in value isn't empty, then we need to reset this to 0 due to previous declaration
                // Letters are read as uppercase A-Z (A is 65, so A gives 1); lowercase or other
                // characters give wrong results.
                char[] chars = currentVersion.ToCharArray();
                int placeValue = 26;
                for (int i = chars.Length - 1; i >= 0; i--)
                {
                    if (i == chars.Length - 1)
                    {
                        // The rightmost letter counts as units; each letter further left is worth
                        // 26 times the one to its right, so "AB" is 1*26 + 2 = 28.
                        ret_val = ret_val + (chars[i] - 64);
                    }
                    else
                    {
                        ret_val = ret_val + (placeValue * (chars[i] - 64));
                        placeValue = placeValue * 26;
                    }
                }
            }
            return ret_val;
        }

        /**********************
         * Find the last used column in a worksheet
         **********************/
        public static long getLastColumn(Excel.Worksheet wksht, long startingCol, long rowToCheck)
        {
            long lastCol = 0;
            //Find the Last used Cell in the Worksheet
            Excel.Range lastCell = null;
            Excel.Range UsedRange = wksht.UsedRange;
            // As with rows, the used range's last column, not its column count.
            lastCol = UsedRange.Column + UsedRange.Columns.Count - 1;
            lastCell = wksht.Cells[rowToCheck, lastCol];
            while (lastCell.Value == null && lastCol > startingCol)
            {
                lastCol = lastCol - 1;
                lastCell = wksht.Cells[rowToCheck, lastCol];
            }
            return lastCol;
        }

        /*******************
         * Returns the row number based on passed in formula
         *      Uses the approach of determing if ":" is in passed in formula
         *      Format is typically:  =Sheet1$A10
         ********************/
        public static int getRowNumber(string location)
        {
            //find if location > 1 cell by checking for :
            int index = location.IndexOf(":");
            int myint;
            string str;
            if (index == -1)
            {
                //If i equals -1, then that means there's only one cell.  Thus, value should be after $
                int index1 = location.LastIndexOf("$");
                // With no "$", LastIndexOf gives -1 and the whole string is tested as a number.
                str = location.Substring(index1 + 1);
                if (GeneralUtilities.IsNumeric(str))
                    return int.Parse(str);
                else
                    return -1;
            }
            else
            {
                //If i does not equal -1, then we should take the portion between $ and :
                //Example=> if string is: $A5:A12, then we are only interested in the 5
                myint = location.LastIndexOf("$", index);
                // Takes the text between the last "$" before the colon and the colon, e.g.
                // "$A$5:$A$12" gives "5".
                str = location.Substring(myint + 1, index - myint - 1);
                if (GeneralUtilities.IsNumeric(str))
                    return int.Parse(str);
                else
                    return -1;
            }
        }
    }
}
