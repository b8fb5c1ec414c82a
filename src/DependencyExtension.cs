/*
 * Scans a history log worksheet from a fixed start row, where column F holds event type names and
 * column E holds cell addresses, and marks log rows with "Y" on a yellow fill in the chosen
 * version column. checkDependencies first validates its inputs. It then collects the row
 * insert/delete events with getAffectedAreaList and the addresses the user flagged with
 * getSelectedLocations. getFormulaRowList pairs the two lists, and markFormula writes each mark.
 * The two fields are set only at the start of checkDependencies and read by the later helpers, so
 * those helpers rely on that call running first.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelAddIn_Visio
{
    class DependencyExtension
    {
        /// <summary>
        /// Column letters used as a prefix for the log row number, so "G" with row 7 addresses cell
        /// "G7" in the history sheet.
        /// </summary>
        private string currentVersion = null;
        private string currentHistoryWksht = null;

        /// <summary>
        /// Most helpers swallow their own exceptions and return partial results, so the catch here
        /// mainly reports failures in lookup, validation or marking.
        /// </summary>
        public void checkDependencies(string currentVersion, string currentHistoryWksht, Excel.Workbook book)
        {
            this.currentVersion = currentVersion;
            this.currentHistoryWksht = currentHistoryWksht;
            Excel.Worksheet historyWorksheet = null;
            try
            {
                // An empty version string would give cell addresses made of the row number alone.
                if (currentVersion == null || currentVersion.CompareTo("") == 0)
                {
                    GeneralUtilities.Alert("Please enter a version column");
                    return;
                }
                if (currentHistoryWksht == null || currentHistoryWksht.CompareTo("") == 0)
                {
                    GeneralUtilities.Alert("Unable to Check Dependency. \n Please make sure that the \n 'History log to use' is correct.");
                    return;
                }
                historyWorksheet = WorksheetUtilities.getHistoryWorksheet(currentHistoryWksht, book);
                if (historyWorksheet == null)
                {
                    GeneralUtilities.Alert("Unable to Check Dependency. \n Please make sure that the \n 'History log to use' is correct.");
                    return;
                }
                // Because this helper ignores exceptions, a failed scan also yields an empty list
                // and shows the "No dependencies were found" message.
                List<AffectedArea> affectedAreaList = getAffectedAreaList(historyWorksheet);
                
                if (affectedAreaList.Count != 0)
                {
                    List<string> selectedLocationList = getSelectedLocations(historyWorksheet);
                    List<int> formulaRowList = getFormulaRowList(selectedLocationList, affectedAreaList);
                    foreach (int row in formulaRowList)
                    {
                        markFormula(historyWorksheet, row);
                    }
                }
                else
                {
                    GeneralUtilities.Alert("No dependencies were found.");
                }

            }
            catch (Exception e)
            {
                GeneralUtilities.Alert("Unable to Check Dependency. \n " + e.Message);
            }

        }

        /// <summary>
        /// Each AffectedArea pairs the column E address of an insert or delete event with the log
        /// row it came from. That row number is later used as the row to mark.
        /// </summary>
        private List<AffectedArea> getAffectedAreaList(Excel.Worksheet historySheet)
        {
            int rowNumber = (int)Constants.HISTORY_START_ROW;
            List<AffectedArea> affectedAreaList = new List<AffectedArea>();
            try
            {
                string locationString = "F" + rowNumber.ToString();
                
                Excel.Range locationRange = historySheet.Range[locationString, locationString];
                string eventType = " ";
                string affectedLocation = " ";
                // The scan ends at the first blank cell in column F, so any rows after a gap in
                // the log are never read.
                while (locationRange.get_Value() != null)
                {
                    // Formula is compared as text, so event names must match these four strings
                    // exactly, case included.
                    eventType = locationRange.Formula;
                    if (eventType.Equals("SheetRowInsert") || eventType.Equals("SheetColumnInsert")
                        || eventType.Equals("SheetRowDelete") || eventType.Equals("SheetColumnDelete"))
                    {
                        locationString = "E" + rowNumber.ToString();
                        locationRange = historySheet.Range[locationString, locationString];
                        affectedLocation = locationRange.Formula;
                        AffectedArea area = new AffectedArea(affectedLocation, rowNumber);
                        affectedAreaList.Add(area);
                        
                    }
                    rowNumber++;
                    locationString = "F" + rowNumber.ToString();
                    locationRange = historySheet.Range[locationString, locationString];
                }
            }
            catch (Exception)
            {
            }
            return affectedAreaList;
        }

        /// <summary>
        /// A "Y" in the version cell of an Annotation row turns on selection for every following
        /// CellChange row until the next Annotation row resets it. For example, if Annotation row
        /// 10 is "Y", CellChange rows 11 and 12 are both taken even without their own "Y". A
        /// CellChange row outside such a block is taken only when its own version cell is "Y".
        /// </summary>
        private List<string> getSelectedLocations(Excel.Worksheet historySheet)
        {
            int rowNumber = (int)Constants.HISTORY_START_ROW;
            string locationString = "";
            bool selected = false;
            List<string> selectedLocationList = new List<string>();
            locationString = "F" + rowNumber.ToString();
            Excel.Range locationRange = historySheet.Range[locationString, locationString];
            try
            {
                // The log is read until the first blank column F cell. An exception ends the scan
                // and returns the addresses gathered so far.
                while (locationRange != null && locationRange.get_Value() != null)
                {
                    if (locationRange.get_Value().Equals("Annotation"))
                    {
                        locationString = currentVersion + rowNumber.ToString();
                        if (isSelected(historySheet, locationString))
                            selected = true;
                        else
                            selected = false;
                    }
                    if (locationRange.get_Value().Equals("CellChange"))
                    {

                        if (selected)
                        {
                            locationString = "E" + rowNumber.ToString();
                            Excel.Range cellRange = historySheet.Range[locationString, locationString];

                            if (cellRange != null)
                            {
                                selectedLocationList.Add(cellRange.Formula);
                            }
                        }
                        else
                        {
                            // The Annotation flag is off here, so only this row's own version cell
                            // can select it.
                            locationString = currentVersion + rowNumber.ToString();
                            if (isSelected(historySheet, locationString))
                            {
                                locationString = "E" + rowNumber.ToString();
                                Excel.Range cellRange = historySheet.Range[locationString, locationString];
                                if (cellRange != null)
                                {
                                    selectedLocationList.Add(cellRange.Formula);
                                }
                            }
                        }
                    }
                    rowNumber++;
                    locationString = "F" + rowNumber.ToString();
                    locationRange = historySheet.Range[locationString, locationString];
                }
            }
            catch (Exception)
            {
            }
            return selectedLocationList;
        }

        /// <summary>
        /// A structural change counts when its affected row is at or above the selected cell's row.
        /// For example, an insert at "A5" and a selected "C12" give 5 &lt;= 12, so the insert's log
        /// row is kept. An insert at "A20" would not be kept for "C12".
        /// </summary>
        private List<int> getFormulaRowList(List<string> selectedLocationList, List<AffectedArea> affectedAreaList)
        {
            int affectedRow, selectedRow;
            string affectedRowString;
            List<int> formulaRowList = new List<int>();
            try
            {
                foreach (string address in selectedLocationList)
                {
                    foreach (AffectedArea area in affectedAreaList)
                    {
                        // The row numbers are recomputed for every pair, since each address is
                        // parsed inside the inner loop.
                        affectedRowString = area.getAffectedRow();
                        affectedRow = WorksheetUtilities.getRowNumber(affectedRowString);
                        selectedRow = WorksheetUtilities.getRowNumber(address);
                        if (affectedRow <= selectedRow)
                        {
                            // An insert that affects several selected cells is added only once, so
                            // each log row is marked a single time.
                            if (!hasFormula(area.getFormulaRow(), formulaRowList))
                            {
                                formulaRowList.Add(area.getFormulaRow());
                            }

                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return formulaRowList;
        }

        /// <summary>
        /// The "Y" written here is the same value isSelected looks for, so a marked log row reads
        /// as selected on later runs.
        /// </summary>
        private void markFormula(Excel.Worksheet historySheet, int rowNum)
        {

            string columnLoc = currentVersion + rowNum.ToString();
            Excel.Range formulaRange = historySheet.Range[columnLoc, columnLoc];
            formulaRange.Formula = "Y";
            formulaRange.Interior.Color = Color.Yellow;
        }

        /// <summary>
        /// Every entry is scanned with no early exit, and the result is true if any entry equals
        /// formulaRow.
        /// </summary>
        private bool hasFormula(int formulaRow, List<int> formulaRowList)
        {
            bool contained = false;
            foreach (int row in formulaRowList)
            {
                if (formulaRow == row)
                    contained = true;
            }
            return contained;
        }

        /// <summary>
        /// Only an exact, case-sensitive "Y" counts. Values such as "y", " Y" or an empty cell give
        /// false, and so does any exception while reading the cell.
        /// </summary>
        private bool isSelected(Excel.Worksheet sheet, string cellLocation)
        {
            bool selected = false;

            try
            {
                Excel.Range eachCell = sheet.Range[cellLocation, cellLocation];
                if (eachCell != null)
                {                                        
                    string checkmark = eachCell.Formula;
                    if (checkmark.Equals("Y"))
                    {
                        selected = true;
                    }
                }
            }
            catch (Exception)
            {
            }
            return selected;
        }
    }
}
