#region Using Directives

using System;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Drawing;

#endregion

namespace ExcelAddIn_Visio
{
    partial class ReversionExtension
    {
        private Excel.Application applicationObject;
        private String currentVersion;
        private int undoCounter = 0;
        public ReversionExtension(Excel.Application thisApp)
        {
            applicationObject = thisApp;
        }
        /// <summary>
        /// The net count of reverted entries across all undo and redo calls on this instance.
        /// </summary>
        public int getUndoCounter()
        {
            return undoCounter;
        }
        /// <summary>
        /// invoked by the "redo" button in the ribbon. This method will get the revision history worksheet that the user specifies in the excel addin, then perform the necessary actions to
        /// "redo" the revision according to the "History log to use" field.
        /// </summary>
        /// <param name="histWksht">The revision history sheet</param>
        /// <param name="currentVersion">The user entered version </param>
        public void redo(Excel.Worksheet histWksht, String currentVersion)
        {
            this.currentVersion = currentVersion;
            //check if sheet exists and version is entered
            if (histWksht != null && currentVersion.CompareTo("") != 0)
            {
                makeChanges(histWksht, "I", false);
            }
            else if (histWksht == null)
            {
                GeneralUtilities.Alert("Unable to redo. \n Please make sure that the \n 'History log to use' is correct.");
            }
            else if (currentVersion.CompareTo("") == 0)
            {
                GeneralUtilities.Alert("Unable to redo. \n Please make sure to specify the \n column for the 'Version To Run'.");
            }
        }
        /// <summary>
        /// invoked by the "undo" button in the ribbon. This method will get the revision history worksheet that the user specifies in the excel addin, then perform the necessary actions to
        /// "undo" the revision according to the "History log to use" field.
        /// </summary>
        /// <param name="histWksht">The revision history sheet</param>
        /// <param name="currentVersion">The user entered version to be undone</param>
        public void undo(Excel.Worksheet histWksht, String currentVersion)
        {
            this.currentVersion = currentVersion;
            //check if sheet exists and version is entered
            if (histWksht != null && currentVersion.CompareTo("") != 0)
            {
                // Undo takes the values to write from column J of the history sheet.
                makeChanges(histWksht, "J", true);
            }
            else if (histWksht == null)
            {
                GeneralUtilities.Alert("Unable to undo. \n Please make sure that the \n 'History log to use' is correct.");
            }
            else if (currentVersion.CompareTo("") == 0)
            {
                GeneralUtilities.Alert("Unable to undo. \n Please make sure to specify the \n column for the 'Version To Run'.");
            }
        }
        /// <summary>
        /// main method to perform the actions to the workbook that are listed in the version history sheet
        /// </summary>
        /// <param name="histSheet">The revision history sheet</param>
        /// <param name="valueColumn">The column that stores the value that will be need to set in the main worksheet</param>
        /// <param name="undo">boolean to determine whether it's an undo or redo operation</param>
        private void makeChanges(Excel.Worksheet histSheet, String valueColumn, bool undo)
        {
            // Rows 1 and 2 of the history sheet are not treated as entries. A redo starts at row
            // 3.
            int row = (int)Constants.HISTORY_START_ROW;//initialize the starting row (in the history log) to loop through and make the changes specified
            // currentVersion is used as a column letter. Appending a row number gives the cell
            // that holds this entry's "Y" mark for the chosen version, for example "K" + 5 gives
            // "K5".
            Excel.Range cell = null;
            Excel.Range valueCell = null;
            Excel.Worksheet dataWkst = null;
            String location = null;
            String valueLocation = null;
            String typeOfChange = null;

            bool isAnnotation = false;
            bool hasUndo = false;
            try
            {
                location = "F" + row;
                cell = histSheet.Range[location, location];
                // An undo walks the log backwards from the last filled row in column F, so entries
                // are reverted newest first. A redo walks forwards from row 3. Example: with
                // entries in F3 to F7, an undo visits rows 7, 6, 5, 4 and 3.
                if (undo)//if we're running an undo operation, get the last version in the list (this could have increased over multiple undos, and is different than the "most recent" un-undone version)
                {
                    row = (int)Constants.HISTORY_HEADING_ROW;
                    while (true)
                    {
                        location = "F" + (row + 1);
                        cell = histSheet.Range[location, location];
                        if (cell.Value != null)
                        {
                            row++;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                while (true)
                {
                    location = "F" + row;
                    cell = histSheet.Range[location, location];
                    typeOfChange = cell.Formula.ToString();
                    // The backward walk stops once it passes row 3, so header rows are never read
                    // as changes.
                    if (row < Constants.HISTORY_START_ROW && undo)
                    {//undo on the current version is not allowed - you will get an alert to let you know. so exit out of loop
                        break;
                    }
                    // An empty cell in column F ends the pass in both directions. Any gap in the
                    // log therefore hides the entries that follow it.
                    if (cell.Value == null)
                    {//if this row has no entry, exit out of loop. This means that there are no more records to run 
                        break;
                    }
                    if (typeOfChange != null)
                    {
                        // An Annotation row sets or clears isAnnotation. While it is set, every
                        // following change row is applied whether or not that row carries its own
                        // mark. This lasts until the next Annotation row that is not marked for
                        // this version.
                        if (typeOfChange.Equals("Annotation"))
                        {//Annotations are different than other actions. They apply to a chunk (block) of cells that are grouped together with one value, so to undo/redo an annotation we need to check whether the group of cells is highlighted or not
                            location = currentVersion + row;
                            if (isSelected(histSheet, location))
                                isAnnotation = true;
                            else
                                isAnnotation = false;
                        }
                        else if (typeOfChange.Equals("SheetRowInsert") || typeOfChange.Equals("SheetColumnInsert") || typeOfChange.Equals("SheetRowDelete") || typeOfChange.Equals("SheetColumnDelete"))
                        {
                            location = currentVersion + row;
                            if (isAnnotation || (!isAnnotation && isSelected(histSheet, location)))
                            {//check if it's in the middle of annotation, if not check if the item is highlighted (were the values changed in the current version). if neither of these conditions are true, then don't need to do anything
                                location = "E" + row;
                                cell = histSheet.Range[location, location];
                                valueLocation = valueColumn + row;
                                valueCell = histSheet.Range[valueLocation, valueLocation];
                                dataWkst = getDataWorksheet(histSheet, row);
                                if (dataWkst != null)
                                {
                                    updateOther(dataWkst, cell.Formula.ToString(), typeOfChange, valueCell.Formula.ToString(), undo);//simply make the necessary change to undo/redo the non-cell change
                                }
                                // The counter moves once for each entry actually applied, never
                                // for skipped rows, while hasUndo is false.
                                if (!hasUndo)
                                    setUndo(undo);//keep track of # redos just after a redo and before an undo action (or vice versa)
                            }
                        }
                        else if (typeOfChange.Equals("CellChange"))
                        {
                            location = currentVersion + row;
                            if (isAnnotation || (!isAnnotation && isSelected(histSheet, location)))
                            {//check if it's in the middle of annotation, if not check if the item is highlighted (were the values changed in the current version). if neither of these conditions are true, then don't need to do anything
                                location = "E" + row;
                                cell = histSheet.Range[location, location];
                                valueLocation = valueColumn + row;
                                valueCell = histSheet.Range[valueLocation, valueLocation];
                                dataWkst = getDataWorksheet(histSheet, row);
                                if (dataWkst != null)
                                {
                                    // Passing undo as the highlight flag makes reverted cells
                                    // yellow and clears the fill on reapplied cells.
                                    updateData(dataWkst, cell.Formula.ToString(), valueCell.Formula.ToString(), undo);//make the necessary cell entry to undo/redo, while also controlling the highlight
                                }
                                if (!hasUndo)
                                    setUndo(undo);//keep track of # redos just after a redo and before an undo action (or vice versa)
                            }
                        }
                    }
                    if (undo)
                        row--;
                    else
                        row++;
                    // This read is repeated at the top of the loop, which is where the loop tests
                    // for the end.
                    location = "F" + row;
                    cell = histSheet.Range[location, location];
                }
            }
            catch (Exception)
            { }
        }
        /// <summary>
        /// Keep track of the # redos right after an undo action, and the # undos right after a redo action (or vice versa)
        /// 
        /// This is needed in case there is a redo followed by an undo (or vice versa) as there
        /// will be a discrepancy between the undo/redo that is actually left after a series of undo's and redo's
        /// and which versions are highlighted/marked with a "y".
        /// </summary>
        /// <param name="undo">is this an undo operation</param>
        private void setUndo(bool undo)
        {
            // Undo adds one and redo subtracts one for each applied entry. Example: reverting
            // three entries and then reapplying one leaves the counter at 2.
            if (undo)
                undoCounter++;
            else
                undoCounter--;
        }
        /// <summary>
        /// utility to check if the given (color-fill) cell in Excel is highlighted (has the color yellow)
        /// </summary>
        /// <param name="sheet">the sheet with the cell to check</param>
        /// <param name="cellLocation">the cell location (ex 'A1')</param>
        private bool isSelected(Excel.Worksheet sheet, String cellLocation)
        {
            bool rtn = false;
            try
            {
                // The address is used as both corners of the range, so it should name a single
                // cell.
                Excel.Range cell = sheet.Range[cellLocation, cellLocation];
                if (cell != null)
                {
                    String val = cell.Formula;
                    // The comparison is exact and case-sensitive, so only the string "Y" counts as
                    // marked. A read failure also counts as unmarked.
                    if (val.Equals("Y"))
                    {//the 'Y' is programatically set as the value and a conditional formatting rule will fill that cell with yellow
                        rtn = true;
                    }
                }
            }
            catch (Exception)
            {
            }
            return rtn;
        }
        /// <summary>
        /// update the Excel cell with a value, and highlight if needed
        /// </summary>
        /// <param name="sheet">the sheet to be changed</param>
        /// <param name="cellLocation">the cell location to be chagned</param>
        /// <param name="cellValue">the new cell value</param>
        /// <param name="isHighlight">whether the cell should be highlighted</param>
        private void updateData(Excel.Worksheet sheet, String cellLocation, String cellValue, bool isHighlight)
        {
            try
            {
                Excel.Range cell = sheet.Range[cellLocation, cellLocation];
                // The value is assigned as a formula, so text starting with "=" is evaluated
                // rather than stored literally.
                cell.Formula = cellValue;
                if (isHighlight)
                {
                    cell.Interior.Color = System.Drawing.Color.Yellow;
                }
                else
                {
                    // ColorIndex 0 is the value this code uses to remove the fill.
                    cell.Interior.ColorIndex = 0;//no fill
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// update non-cell changes for the undo or redo actions
        /// </summary>
        /// <param name="sheet">the sheet with the change</param>
        /// <param name="location">the location in the sheet with the change (ex: 'A65536')</param>
        /// <param name="typeOfChange">the change to be undone/redone that was made in the sheet (row/col insert/delete, number format change)</param>
        /// <param name="newValue">the new value to assign (if number format change)</param>
        /// <param name="undo">is this an undo operation or not</param>
        private void updateOther(Excel.Worksheet sheet, String location, String typeOfChange, String newValue, bool undo)
        {
            try
            {
                // location may address a single cell. Insert and Delete shift only that range, not
                // the whole row or column, unless the address names an entire row or column.
                Excel.Range range = sheet.Range[location, location];
                if (undo)
                {
                    // Each undo branch performs the inverse of the recorded change. Example: an
                    // undo of SheetRowInsert deletes the cells and shifts up, while a redo of it
                    // inserts and shifts down.
                    if (typeOfChange.Equals("DecimalsIncrease"))
                    {
                        range.NumberFormatLocal = newValue;
                    }
                    else if (typeOfChange.Equals("SheetRowInsert"))
                    {
                        range.Delete(Excel.XlDeleteShiftDirection.xlShiftUp);
                    }
                    else if (typeOfChange.Equals("SheetRowDelete"))
                    {
                        range.Insert(Excel.XlInsertShiftDirection.xlShiftDown);
                    }
                    else if (typeOfChange.Equals("SheetColumnInsert"))
                    {
                        range.Delete(Excel.XlDeleteShiftDirection.xlShiftToLeft);
                    }
                    else if (typeOfChange.Equals("SheetColumnDelete"))
                    {
                        range.Insert(Excel.XlInsertShiftDirection.xlShiftToRight);
                    }
                }
                else
                {
                    if (typeOfChange.Equals("DecimalsIncrease"))
                    {
                        range.NumberFormatLocal = newValue;
                    }
                    else if (typeOfChange.Equals("SheetRowInsert"))
                    {
                        range.Insert(Excel.XlInsertShiftDirection.xlShiftDown);
                    }
                    else if (typeOfChange.Equals("SheetRowDelete"))
                    {
                        range.Delete(Excel.XlDeleteShiftDirection.xlShiftUp);
                    }
                    else if (typeOfChange.Equals("SheetColumnInsert"))
                    {
                        range.Insert(Excel.XlInsertShiftDirection.xlShiftToRight);
                    }
                    else if (typeOfChange.Equals("SheetColumnDelete"))
                    {
                        range.Delete(Excel.XlDeleteShiftDirection.xlShiftToLeft);
                    }
                }
                // The fill is set on the range after the insert or delete, so it lands on whatever
                // cells now sit at that address. Undo marks them yellow and redo clears them.
                if (undo)
                {
                    range.Interior.Color = System.Drawing.Color.Yellow;
                }
                else
                {
                    range.Interior.ColorIndex = 0;//no fill
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
