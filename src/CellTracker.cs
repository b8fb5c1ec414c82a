/*
 * Keeps, per worksheet, a snapshot of cell values from A1 to the end of the used range, and turns
 * edits into entries for historyLog.RecordAction. reinitialize reads the active sheet through
 * gatherRangeData, dataPopulator and getSheetValues, subject to the enabled flag and a size limit.
 * rangeChange then logs whole-row or whole-column targets that grow or shrink the snapshot by one
 * as inserts or deletes. Otherwise it compares target cells with the snapshot, logs differing new
 * and old text and updates the snapshot; disable drops every snapshot.
 */
using System;
using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelAddIn_Visio
{
    class CellTracker
    {
        #region fields

        public HistoryLog historyLog;
        public PropertyTracker propertyTracker;
        private Excel.Application applicationObject;
        /// <summary>
        /// Cleared by disable, by a failed read and by an oversized sheet; within this class only
        /// gatherRangeData and isEnabled read it, so rangeChange runs whatever its value.
        /// </summary>
        private bool enabled = true;

        /// <summary>
        /// One node per Worksheet object, created on first use by dataPopulator or rangeChange.
        /// </summary>
        private Dictionary<Excel.Worksheet, SheetNode> sheetView = new Dictionary<Excel.Worksheet, SheetNode>();

        #endregion
        /// <summary>
        /// sheetValues is indexed [row, column] by sheet row and column, because reads start at A1
        /// and Range.Value returns a 1-based array; its upper bounds are the last row and column
        /// read.
        /// </summary>
        public class SheetNode
        {
            public object[,] sheetValues;
            public Excel.Range sheetRange;
            public Excel.Worksheet worksheet;
            public Excel.Workbook workbook;
            public bool singleValueRange = false;
        }
        public CellTracker(Excel.Application thisApp, Connect toCall)
        {
            applicationObject = thisApp;
            historyLog = new HistoryLog(thisApp);
            propertyTracker = new PropertyTracker(thisApp);
        }

        public bool isEnabled()
        {
            return enabled;
        }
        public void disable()
        {
            enabled = false;
            sheetView.Clear();
        }
        /// <summary>
        /// enabled is set first, since gatherRangeData reads the active sheet only while it is
        /// true.
        /// </summary>
        public void reinitialize()
        {
            enabled = true;
            gatherRangeData();
        }

        #region Data Recording
        #region Initilizer Methods
        /// <summary>
        /// A used range ending at Z300000 covers 26 × 300000 = 7,800,000 cells from A1 and is
        /// refused.
        /// </summary>
        private const int MAX_RANGE_SIZE = 6000000;
        /// <summary>
        /// A sheet at or over the limit clears enabled even when it was set; a smaller sheet with
        /// enabled off only gets a status message.
        /// </summary>
        private void gatherRangeData()
        {
            if (enabled && getRangeSize() < MAX_RANGE_SIZE)
            {
                dataPopulator(applicationObject.ActiveSheet);
                enabled = true;
            }
            else if (getRangeSize() >= MAX_RANGE_SIZE)
            {
                applicationObject.StatusBar = "Range Detection has been disabled to avoid negative performance issues. Manually enabling it may cause a decrease in performance.";
                enabled = false;
            }
            else
            {
                applicationObject.StatusBar = "Range Detection is currently disabled.";
            }
        }
        /// <summary>
        /// The relative address of used range B2:D10 joined with A1 spans A1:D10, so 40 cells are
        /// counted though 27 are used.
        /// </summary>
        private long getRangeSize()
        {
            Excel.Worksheet sheet = applicationObject.ActiveSheet;
            string s = sheet.UsedRange.Address[false, false, Excel.XlReferenceStyle.xlA1, System.Type.Missing, System.Type.Missing];
            Excel.Range rng = sheet.Range["A1", s];
            // CountLarge, since Count overflows past an int's range of cells.
            return Convert.ToInt64(rng.CountLarge);
        }

        /// <summary>
        /// getSheetValues has already put the cell count on the status bar, so the elapsed time is
        /// appended to it; a null read shows an error box and disable clears every snapshot.
        /// </summary>
        private void dataPopulator(Excel.Worksheet sheet)
        {

            SheetNode node;
            if (!sheetView.ContainsKey(applicationObject.ActiveSheet))
            {
                node = new SheetNode();
                sheetView.Add(sheet, node);
            }
            else
            {
                node = sheetView[sheet];
            }
            System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
            watch.Start();
            node.sheetValues = getSheetValues(node, sheet);
            if (node.sheetValues == null)
            {

                System.Windows.Forms.MessageBox.Show("DP Error: 001");
                disable();
            }
            else
            {
                watch.Stop();
                TimeSpan s = watch.Elapsed;
                // Whole seconds, minutes included, then the remaining milliseconds.
                string title = string.Format("Time Elapsed: {0} seconds, and {1} milliseconds.", (int)s.TotalSeconds, s.Milliseconds);
                applicationObject.StatusBar += title;
            }
        }
        /// <summary>
        /// Reads A1 through the end of the used range in one call and also stores the range,
        /// worksheet and workbook on the node, even when the caller only compares the result. Any
        /// exception clears enabled and yields null.
        /// </summary>
        public object[,] getSheetValues(SheetNode node, Excel.Worksheet sheetToExtract)
        {
            object[,] rangeValues = null;
            try
            {
                string s = sheetToExtract.UsedRange.Address[false, false, Excel.XlReferenceStyle.xlA1, System.Type.Missing, System.Type.Missing];
                Excel.Range rng = sheetToExtract.Range["A1", s];
                int size = rng.Cells.Count;
                if (size > 1)
                {
                    rangeValues = (object[,])rng.Value[Excel.XlRangeValueDataType.xlRangeValueDefault];
                    node.singleValueRange = false;
                }
                else
                {
                    // A single cell's Value is a scalar, so it goes at [1, 1] of a 2×2 array,
                    // giving upper bounds of 1 like a one-cell 1-based array.
                    rangeValues = new object[2, 2];
                    rangeValues[1, 1] = rng.Value[Excel.XlRangeValueDataType.xlRangeValueDefault];
                    node.singleValueRange = true;
                }
                node.worksheet = sheetToExtract;
                node.workbook = sheetToExtract.Parent;
                node.sheetRange = rng;
                applicationObject.StatusBar = size.ToString() + " Cells Processed. ";
            }
            catch
            {
                rangeValues = null;
                enabled = false;
            }
            return rangeValues;
        }
        #endregion
        #region Change Handler Methods
        /// <summary>
        /// After insert or delete detection the target is clipped, then handled one of three ways:
        /// a single-cell snapshot compares that cell, a target inside the snapshot or blank beyond
        /// it is updated in place, and anything else reads the sheet again and compares each cell
        /// against old and new snapshots.
        /// </summary>
        public void rangeChange(Excel.Worksheet sheet, Excel.Range Target)
        {
            SheetNode node;
            if(!sheetView.ContainsKey(sheet))
            {
                node = new SheetNode();
                sheetView.Add(sheet, node);
            }
            else
            {
                node = sheetView[sheet];
            }
            // The number of cells in a whole column and in a whole row.
            const int CELLS_IN_COLUMN = 1048576;
            const int CELLS_IN_ROW = 16384;
            // A whole column selected as target signals column insert or delete; the new
            // snapshot's width tells which. CountLarge, since Count overflows for the whole sheet.
            if (Target.CountLarge == CELLS_IN_COLUMN && Target.Columns.Count == 1)
            {
                object[,] tmp = getSheetValues(node, sheet);
                if (tmp != null && node.sheetValues != null)
                {
                    // Example: a snapshot of A1:E10 has bound 5; inserting column C reads A1:F10,
                    // bound 6 = 5 + 1, so an insert is logged. Other width changes fall through to
                    // the cell comparison below.
                    if (tmp.GetUpperBound(1) == (node.sheetValues.GetUpperBound(1) + 1))
                    {
                        historyLog.RecordAction("SheetColumnInsert", Target.Address[Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing], sheet.Parent.Name, sheet, "SheetColumnInsert", "N/A", "N/A");
                        node.sheetValues = tmp;
                        return;
                    }
                    else if (tmp.GetUpperBound(1) == (node.sheetValues.GetUpperBound(1) - 1))
                    {
                        historyLog.RecordAction("SheetColumnDelete", Target.Address[Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing], sheet.Parent.Name, sheet, "SheetColumnDelete", "N/A", "N/A");
                        node.sheetValues = tmp;
                        return;
                    }
                }
            }
            else if (Target.CountLarge == CELLS_IN_ROW && Target.Rows.Count == 1)
            {
                object[,] tmp = getSheetValues(node, sheet);
                if (tmp != null && node.sheetValues != null)
                {
                    // Rows mirror the column test on dimension 0.
                    if (tmp.GetUpperBound(0) == (node.sheetValues.GetUpperBound(0) + 1))
                    {
                        historyLog.RecordAction("SheetRowInsert", Target.Address[Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing], sheet.Parent.Name, sheet, "SheetRowInsert", "N/A", "N/A");
                        node.sheetValues = tmp;
                        return;
                    }
                    else if (tmp.GetUpperBound(0) == (node.sheetValues.GetUpperBound(0) - 1))
                    {
                        historyLog.RecordAction("SheetRowDelete", Target.Address[Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing], sheet.Parent.Name, sheet, "SheetRowDelete", "N/A", "N/A");
                        node.sheetValues = tmp;
                        return;
                    }
                }
            }
            // Cells past both the snapshot and the used range are blank before and after, so a target
            // such as the whole sheet is cut down to the part that can have changed.
            Excel.Range used = sheet.UsedRange;
            // Example: used range B2:D10 gives 2 + 9 − 1 = 10, and a 12-row snapshot raises it to
            // 12, so cells cleared below the used range are still compared.
            int lastRow = Math.Max(used.Row + used.Rows.Count - 1, node.sheetValues == null ? 1 : node.sheetValues.GetUpperBound(0));
            int lastColumn = Math.Max(used.Column + used.Columns.Count - 1, node.sheetValues == null ? 1 : node.sheetValues.GetUpperBound(1));
            // Intersect gives null when the target lies wholly outside that area, leaving nothing
            // to log.
            Target = applicationObject.Intersect(Target, sheet.Range["A1", sheet.Cells[lastRow, lastColumn]]);
            if (Target == null)
                return;
            // Taken only when the snapshot is one cell and the target is that same cell; its
            // formula is logged against the stored text and then stored.
            if (node.singleValueRange == true && Target.Count == 1 && Target.Address[System.Reflection.Missing.Value, System.Reflection.Missing.Value, Excel.XlReferenceStyle.xlA1, System.Reflection.Missing.Value, System.Reflection.Missing.Value].ToString().Equals(node.sheetRange.Address[System.Reflection.Missing.Value, System.Reflection.Missing.Value, Excel.XlReferenceStyle.xlA1, System.Reflection.Missing.Value, System.Reflection.Missing.Value].ToString()) && node.sheetValues != null)
            {
                string tmp = "";
                if (node.sheetValues[1, 1] != null)
                    tmp = node.sheetValues[1, 1].ToString();

                historyLog.RecordAction("CellChange", Target.Address[Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing],
                    sheet.Parent.Name, sheet, "CellChange",
                    Target.Formula, tmp);

                node.sheetValues[1, 1] = Target.Formula;
            }
            else if (node.sheetValues != null && node.singleValueRange == false && isWithinWorkingSet(Target, node))
            {
                foreach (Excel.Range rng in Target.Cells)
                {
                    if (rng != null)
                        cellChange_WithinRange(node, sheet, rng, "CellChange");
                }
            }
            else
            {
                // The fresh read replaces the snapshot only after every target cell has been
                // compared with it.
                object[,] tmp = getSheetValues(node, sheet);
                if (tmp == null)
                {
                    enabled = false;
                    applicationObject.StatusBar = "Returned null.";
                }
                else
                {
                    bool WithinNew = false, WithinOld = false;
                    foreach (Excel.Range rng in Target.Cells)
                    {
                        // Example: old snapshot A1:C5, new A1:D5; cell D2 lies only in the new
                        // one, so its old value is empty text.
                        WithinOld = node.sheetValues != null && (rng.Column <= node.sheetValues.GetUpperBound(1) && rng.Row <= node.sheetValues.GetUpperBound(0));
                        WithinNew = (rng.Column <= tmp.GetUpperBound(1) && rng.Row <= tmp.GetUpperBound(0));
                        // A cell outside both snapshots is blank in both, so it is passed over and
                        // the later cells of the target are still examined.
                        if (!WithinOld && !WithinNew)
                            continue;
                        else if (rng != null)
                            cellChange_NewRange(node, sheet, tmp, rng, "CellChange", WithinNew, WithinOld);
                    }
                    node.sheetValues = tmp;
                }
            }
        }
        /// <summary>
        /// Cells within the snapshot's bounds pass; cells past them pass only with an empty
        /// formula. Needs a non-null sheetValues.
        /// </summary>
        public bool isWithinWorkingSet(Excel.Range src, SheetNode node)
        {
            foreach (Excel.Range rng in src)
            {
                if (rng.Row > node.sheetValues.GetUpperBound(0) || rng.Column > node.sheetValues.GetUpperBound(1))
                {
                    if (rng.Formula.ToString() == "")
                        continue;
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Any cell past the bounds gives false, guarding the lookup in cellChange_WithinRange.
        /// </summary>
        private bool isWithinRange(Excel.Range src, SheetNode node)
        {
            foreach (Excel.Range rng in src)
            {
                if (rng.Row > node.sheetValues.GetUpperBound(0) || rng.Column > node.sheetValues.GetUpperBound(1))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Each side is read only when its flag says the cell lies within that array, else it stays
        /// empty text, and a change is logged only when the texts differ. Example: a cell holding x
        /// in the old snapshot but beyond the new one logs new empty text and old x.
        /// </summary>
        private void cellChange_NewRange(SheetNode node, Excel.Worksheet sheet, object[,] newWorkingSet, Excel.Range rng, string changeType, bool withinNewValues, bool withinOldValues)
        {
            try
            {
                string newValue = "", oldValue = "";
                try
                {
                    if (newWorkingSet != null)
                        if (withinNewValues)
                            if (newWorkingSet[rng.Row, rng.Column] != null)
                                newValue = newWorkingSet[rng.Row, rng.Column].ToString();
                }
                catch (Exception e) { applicationObject.StatusBar = "Error in newValues load"; }
                if (newValue.Contains("="))
                    newValue = "'" + newValue;
                try
                {
                    if (node.sheetValues != null)
                    {
                        if (withinOldValues)
                            if (node.sheetValues[rng.Row, rng.Column] != null)
                                oldValue = node.sheetValues[rng.Row, rng.Column].ToString();
                    }
                }
                catch (Exception e) { applicationObject.StatusBar = "Error in initialValues load"; }
                if (newValue.Equals(oldValue))
                    return;

                historyLog.RecordAction("CellChange", rng.Address[Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing], sheet.Parent.Name, sheet, changeType, newValue, oldValue);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.StackTrace);
            }
        }
        /// <summary>
        /// Example: formula =1+1 gives newValue '=1+1 and value 2; a stored 2 returns without
        /// logging, while a stored 3 is replaced by 2 and '=1+1 is logged with old value 3.
        /// </summary>
        private void cellChange_WithinRange(SheetNode node, Excel.Worksheet sheet, Excel.Range rng, string changeType)
        {
            if (rng.Count > 1) return;
            // The formula text is logged, but the snapshot holds values, so the cell's value is what
            // is compared with it and kept in it.
            string newValue = rng.Formula.ToString();
            if (newValue.Contains("="))
                newValue = "'" + rng.Formula.ToString();
            string oldValue = "";
            // A cell past the bounds arrives only with an empty formula, so its value converts to
            // empty text, matches the empty old value and returns before the write below.
            if (isWithinRange(rng, node))
                if (node.sheetValues[rng.Row, rng.Column] != null)
                    oldValue = node.sheetValues[rng.Row, rng.Column].ToString();
            object value = rng.Value[Excel.XlRangeValueDataType.xlRangeValueDefault];
            if (Convert.ToString(value).Equals(oldValue))
                return;
            node.sheetValues[rng.Row, rng.Column] = value;
            historyLog.RecordAction("CellChange", rng.Address[Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing], sheet.Parent.Name, sheet, changeType, newValue, oldValue);
        }
        #endregion
        #endregion
    }
}
