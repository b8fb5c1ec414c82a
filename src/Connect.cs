/*
 * Records a user's edits in Excel workbooks as history entries while recording is switched on, and
 * serves the ribbon that starts, stops and inspects that history. Excel hands over its Application
 * in OnConnection, which builds one CellTracker and hooks the workbook events. The record button
 * hooks the sheet events. Selection changes save the old formula of a single selected cell, so the
 * following SheetChange can log the old and new values together. Repurposed insert and delete
 * commands are logged directly, and they set a flag so that the next SheetChange is skipped.
 * Ribbon getters read myRecordingStarted, and each state change calls Invalidate so Excel asks
 * those getters again.
 */
namespace ExcelAddIn_Visio
{
    using System;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using Extensibility;
    using Microsoft.Office.Core;
    using Excel = Microsoft.Office.Interop.Excel;
    using System.IO;
    
    /// <summary>
    ///   The object for implementing an Add-in.
    /// </summary>
    [GuidAttribute("335F3CAF-E0B0-403A-B3BA-6E54CF8D6C7E"), ProgId("ExcelAddIn_Visio.Connect")]
    public partial class Connect : Object, Extensibility.IDTExtensibility2, IRibbonExtensibility
    {
        /// <summary>
        /// Every handler reads the active workbook, sheet and selection from this object, not from
        /// the event arguments alone.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Application applicationObject;
        /// <summary>
        /// Built once per connection and then only reinitialized, on record, workbook activation
        /// and sheet activation; it owns the history log and the property tracker.
        /// </summary>
        private CellTracker cellTracker;
        private object addInInstance;

        /// <summary>
        /// Stays null until Excel calls OnLoad; Invalidate on it makes Excel query getEnabled,
        /// getToggle and annotationBoxGetText again.
        /// </summary>
        private IRibbonUI myRibbon;
        private int undoCounter = 0;
        private int highestWorksheetNum = 0;
        /// <summary>
        /// Previous selection, workbook and sheet, refreshed on every selection change and
        /// activation.
        /// </summary>
        private Excel.Range myPreviousRg;
        /// <summary>
        /// Formula of the last selected cell when exactly one cell was selected, otherwise "";
        /// SheetChange logs it as the old value of each changed cell.
        /// </summary>
        private String myPreviousValue;
        private Excel.Workbook myPreviousFile;
        private Excel.Worksheet myPreviousSheet;
        private String myTempFileName;
        /// <summary>
        /// Cleared by stopRecord; read by the workbook handlers, repurpose, recordAnnotation and
        /// the ribbon getters.
        /// </summary>
        private bool myRecordingStarted = false;
        /// <summary>
        /// Set by repurpose before an insert or delete command runs, so the SheetChange that Excel
        /// raises for the shifted cells is not logged as cell edits.
        /// </summary>
        private bool insertOrDeleteRowOrColumn = false;
        public Connect()
        {
        }

        /// <summary>
        /// Excel hands over its Application here. The workbook events stay hooked for the whole
        /// session; their handlers check myRecordingStarted themselves.
        /// </summary>
        public void OnConnection(object application, Extensibility.ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            applicationObject = (Excel.Application)application;
            addInInstance = addInInst;
            // The tracker gets this Connect as well as the Application.
            cellTracker = new CellTracker(applicationObject, this);
            applicationObject.WorkbookActivate += new Excel.AppEvents_WorkbookActivateEventHandler(applicationObject_WorkbookActivate);
            applicationObject.WorkbookBeforeClose += new Excel.AppEvents_WorkbookBeforeCloseEventHandler(applicationObject_WorkbookBeforeClose);
        }

        public void OnStartupComplete(ref Array custom)
        {
        }

        /// <summary>
        /// The sheet events are hooked only while recording, since their handlers do not check
        /// myRecordingStarted.
        /// </summary>
        public void record_ButtonEvent(IRibbonControl control)
        {
            // The flag is set before checkActivation runs, which may turn it off again at once
            // through stopRecord, either on a log sheet or when the heading prompt is cancelled.
            myRecordingStarted = true;
            applicationObject.SheetSelectionChange += new Excel.AppEvents_SheetSelectionChangeEventHandler(applicationObject_SheetSelectionChange);
            applicationObject.SheetActivate += new Excel.AppEvents_SheetActivateEventHandler(applicationObject_SheetActivate);
            applicationObject.SheetChange += new Excel.AppEvents_SheetChangeEventHandler(applicationObject_SheetChange);
            cellTracker.reinitialize();
            // No SelectionChange has fired yet, so the current selection is taken as the previous
            // one.
            myPreviousRg = applicationObject.ActiveWindow.RangeSelection;
            myPreviousFile = applicationObject.ActiveWorkbook;
            myPreviousSheet = applicationObject.ActiveSheet;
            checkActivation();
            // Greys out the record button and enables stop, heading, range toggle and annotation.
            myRibbon.Invalidate();
        }

        /// <summary>
        /// Safe to run twice in a row: removing a handler that is not hooked does nothing.
        /// </summary>
        private void stopRecord()
        {
            myRecordingStarted = false;
            // A new delegate instance still removes the hooked one, because delegates compare
            // equal by target and method.
            applicationObject.SheetSelectionChange -= new Excel.AppEvents_SheetSelectionChangeEventHandler(applicationObject_SheetSelectionChange);
            applicationObject.SheetActivate -= new Excel.AppEvents_SheetActivateEventHandler(applicationObject_SheetActivate);
            applicationObject.SheetChange -= new Excel.AppEvents_SheetChangeEventHandler(applicationObject_SheetChange);
            myRibbon.Invalidate();
        }

        public void OnDisconnection(Extensibility.ext_DisconnectMode disconnectMode, ref Array custom)
        {
        }

        public void OnAddInsUpdate(ref Array custom)
        {
        }

        public void OnBeginShutdown(ref Array custom)
        {
            // Path.GetDirectoryName returns null for a null path and "" for a bare file name, so
            // the delete runs only for a path that has a directory part.
            if (!String.IsNullOrEmpty(Path.GetDirectoryName(myTempFileName)))
            {
                File.Delete(myTempFileName);
            }
        }

        public void OnLoad(IRibbonUI ribbon)
        {
            myRibbon = ribbon;
        }

        public void stop_ButtonEvent(IRibbonControl control)
        {
            stopRecord();
        }

        public void applicationObject_WorkbookActivate(Excel.Workbook Wb)
        {
            // The tracker is reset before the snapshot below, and checkActivation runs last, so
            // any prompt or stop acts on the newly active workbook.
            if (myRecordingStarted)
            {
                cellTracker.reinitialize();
                myRibbon.Invalidate();
            }
            // The snapshot is kept current even while not recording.
            myPreviousRg = applicationObject.ActiveWindow.RangeSelection;
            myPreviousFile = applicationObject.ActiveWorkbook;
            myPreviousSheet = applicationObject.ActiveSheet;
            if (myRecordingStarted)
            {
                checkActivation();
            }
        }

        private void applicationObject_WorkbookBeforeClose(Excel.Workbook Wb, ref Boolean Cancel)
        {
            try
            {
                // Recording stops first so that no further events are logged while the log is
                // being shown.
                if (myRecordingStarted)
                {
                    stop_ButtonEvent(null);
                }

                // The prompt appears only if the history log holds entries.
                if (cellTracker.historyLog.getChangeCount() > 0)
                {
                    DialogResult result = MessageBox.Show("WARNING: There is unsaved/unviewed HistoryLog data, would you like to view the log before exiting? (Any unsaved changes associated with this workbook will be lost)",
                                  "ChangeTrac",
                                  MessageBoxButtons.YesNo);

                    // Yes shows the log and cancels the close, so the workbook stays open; No
                    // leaves Cancel unchanged and Excel goes on closing.
                    if (result == DialogResult.Yes)
                    {
                        showLog_ButtonEvent(null);
                        Cancel = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is shown as a stack trace; Cancel keeps whatever value it had when
                // the exception was thrown.
                MessageBox.Show(ex.StackTrace);
            }
            // Runs after the exception path too, so the ribbon reflects the stopped state.
            myRibbon.Invalidate();
        }

        private void applicationObject_SheetSelectionChange(Object Sh, Excel.Range Target)
        {
            
            // The selected range becomes the "previous" range even when it is several cells.
            myPreviousRg = Target;
            // Example: selecting B2 that holds =A1*2 stores "=A1*2"; typing 5 into it then logs
            // new value 5 with old value "=A1*2".
            if (Target.Cells.CountLarge == 1)
            {
                myPreviousValue = Target.Formula;
                    
            }
            else
                myPreviousValue = "";
          
            myPreviousFile = applicationObject.ActiveWorkbook;
            myPreviousSheet = applicationObject.ActiveSheet;

            // The property tracker returns entries for the new selection, and each is appended to
            // the log in the order returned.
            System.Collections.Generic.List<ChangeEntry> entries =
            cellTracker.propertyTracker.checkCellChangeProperties(Target);

            foreach (ChangeEntry entry in entries)
                cellTracker.historyLog.RecordAction(entry);

        }

        private void applicationObject_SheetActivate(Object Sh)
        {
            cellTracker.reinitialize();
            myRibbon.Invalidate();
            checkActivation();
            
        }

        private void applicationObject_SheetChange(Object Sh, Excel.Range Target)
        {
            // The book name comes from the active workbook, not from Sh.
            String bookName = applicationObject.ActiveWorkbook.Name;
            // After a repurposed insert or delete, exactly one SheetChange is ignored, because the
            // flag is cleared at the end either way.
            if (!insertOrDeleteRowOrColumn)
            {
                // With range detection on, the whole target goes to the tracker as one change;
                // otherwise each cell is logged below.
                if (cellTracker.isEnabled())
                {
                    cellTracker.rangeChange((Excel.Worksheet)Sh, Target);
                }
                else
                {
                    // A paste or fill changes several cells at once: each filled cell of it within the
                    // used range is logged on its own. Its blank cells are left out, since the
                    // previous value of a several-cell selection is "" as well.
                    Excel.Range changed = Target.Cells.CountLarge == 1 ? Target : applicationObject.Intersect(Target, ((Excel.Worksheet)Sh).UsedRange);
                    // Intersect returns null when the change lies wholly outside the used range,
                    // for example clearing cells beyond it, and nothing is logged then.
                    if (changed != null)
                    {
                        foreach (Excel.Range cell in changed.Cells)
                        {
                            // Blank cells are skipped only for a multi-cell change; a single cell
                            // that was cleared is still logged, with new value "".
                            if (changed != Target && cell.Formula == "")
                                continue;
                            // A formula is logged without its leading "=", so =SUM(A1:A3) is
                            // recorded as SUM(A1:A3).
                            if (cell.Formula.StartsWith("="))
                            {
                                String value = cell.Formula.Remove(0, 1).ToString();
                                // get_Address with default arguments gives an absolute A1 address
                                // such as $B$2; the sheet recorded is the active sheet.
                                cellTracker.historyLog.RecordAction(cellTracker.historyLog, cell.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1), 
                                    bookName , applicationObject.ActiveSheet, "CellChange", value, myPreviousValue);
                            }
                            else
                            {
                                cellTracker.historyLog.RecordAction(cellTracker.historyLog, cell.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1), 
                                    bookName, applicationObject.ActiveSheet, "CellChange", cell.Formula, myPreviousValue);
                            }
                        }
                    }
                }
            }
            // Reset on every call so the skip covers only the one event that follows the command.
            insertOrDeleteRowOrColumn = false;
        }

        /**
         * Checks if the current worksheet is a "History Log" worksheet
         */
        private void checkActivation()
        {
            String bookName = applicationObject.ActiveWorkbook.Name;
            String worksheetName = applicationObject.ActiveSheet.Name;
            // Contains matches anywhere in the name, so "History Log 2" and "Old Master History"
            // also block recording.
            if (worksheetName.Contains("History Log") || worksheetName.Contains("Master History"))
            {
                String mssg = "Unable to record actions on the " + worksheetName + " worksheet. \n You may resume recording by " +
                       "\n selecting another worksheet and clicking on the Record button";
                GeneralUtilities.Alert(mssg);
                // Recording cannot go on here, so the sheet events are unhooked at once.
                stopRecord();
                myRibbon.Invalidate();               
            }
            else
            {
                // Asks for the heading row only if this workbook and sheet pair has none stored.
                specifyHeading(bookName, worksheetName);
            }
        }

        public void updateHeading_ButtonEvent(IRibbonControl control)
        {
            String worksheetName = applicationObject.ActiveWorkbook.ActiveSheet.Name;
            String bookName = applicationObject.ActiveWorkbook.Name;
            updateHeadingRun(bookName, worksheetName);
        }
        /// <summary>
        /// Stores the heading row for a sheet once, under the key "book!sheet", for example
        /// "Book1.xlsx!Data" for a sheet named " Data ".
        /// </summary>
        public void specifyHeading(String fileName,String worksheetName)
        {
            // Starting from "" makes the loop ask at least once.
            String str = "";
            String trimmedName = worksheetName.Trim();
            String key = fileName + "!" + trimmedName;
            if (!cellTracker.historyLog.hashHeading.ContainsKey(key) && !trimmedName.Contains("History Log"))
            {
                // The prompt repeats until the answer is numeric; Cancel makes InputBox return "",
                // which stops recording and stores nothing, so the same prompt comes back on the
                // next activation.
                while (!GeneralUtilities.IsNumeric(str))
                {
                    str = Microsoft.VisualBasic.Interaction.InputBox("Please enter the row number of the heading",
                                                "Data Provenance", "1", 200, 200);
                    if (str.Length == 0)
                    {
                        stopRecord();
                        GeneralUtilities.Alert("Recording stopped");
                        return;
                    }
                }
                cellTracker.historyLog.hashHeading.Add(key, int.Parse(str));
            }

        }
        /// <summary>
        /// Unlike specifyHeading, this prompts even when a heading is already stored, offering that
        /// value or 1 as the default, and then overwrites it.
        /// </summary>
        public void updateHeadingRun(String fileName,String worksheetName)
        {
            String str = "";
            String trimmedName = worksheetName.Trim();
            // The key is built as "fileName!worksheetName".
            String key = fileName + "!" + worksheetName;
            int heading = 1;
            if (cellTracker.historyLog.hashHeading.ContainsKey(key))
            {
                // Unboxed to int because the table holds its values as objects.
                heading = (int) cellTracker.historyLog.hashHeading[key];
            }
            // Sheets whose names contain "History Log" are never given a heading.
            if (!trimmedName.Contains("History Log"))
            {
                while (!GeneralUtilities.IsNumeric(str))
                {
                    str = Microsoft.VisualBasic.Interaction.InputBox("Please enter the row number of the heading",
                                                "Data Provenance", heading.ToString(), 200, 200);
                    if (str.Length == 0)
                    {
                        stopRecord();
                        GeneralUtilities.Alert("Recording stopped");
                        return;
                    }
                }
                // Add would throw on an existing key, so an existing entry is replaced through the
                // indexer instead.
                if (!cellTracker.historyLog.hashHeading.ContainsKey(key))
                {
                    cellTracker.historyLog.hashHeading.Add(key,int.Parse(str));
                }
                else
                {
                    cellTracker.historyLog.hashHeading[key] = int.Parse(str);
                }
            }
        }


        /// <summary>
        /// The ribbon buttons below pass straight to the history log; undo, redo and show-log
        /// invalidate afterwards because the change count that controls the show-log button may
        /// have changed.
        /// </summary>
        public void redo_ButtonEvent(IRibbonControl control)
        {
            cellTracker.historyLog.redoSelectedHistory();
            myRibbon.Invalidate();
        }

        public void undo_ButtonEvent(IRibbonControl control)
        {
            cellTracker.historyLog.undoSelectedHistory();
            myRibbon.Invalidate();
        }

        public void showLog_ButtonEvent(IRibbonControl control)
        {
            cellTracker.historyLog.showLog();
            myRibbon.Invalidate();
        }

        public void mergeHistory_ButtonEvent(IRibbonControl control)
        {
            cellTracker.historyLog.mergeHistory();
        }

        public void visualize_ButtonEvent(IRibbonControl control)
        {
            cellTracker.historyLog.visualizeLog();
        }

        public void checkDependency_ButtonEvent(IRibbonControl control)
        {
            cellTracker.historyLog.checkDependencies();
        }

        /// <summary>
        /// Values typed into ribbon edit boxes are stored on the history log for later entries to
        /// use.
        /// </summary>
        public void setVersion(IRibbonControl control, string value)
        {
            cellTracker.historyLog.currentVersion = value;
        }

        public void setHistoryLogName(IRibbonControl control, string value)
        {
            cellTracker.historyLog.currentHistoryWksht = value;
        }

        /// <summary>
        /// The annotation box shows the current task only while recording; any other control id
        /// gets "".
        /// </summary>
        public string annotationBoxGetText(IRibbonControl control)
        {
            switch (control.Id)
            {
                case "annotationBox":
                    if (myRecordingStarted == false)
                    {
                        return "";
                    }
                    return cellTracker.historyLog.currentAnnoTask;
            }
            return "";
        }

        /// <summary>
        /// Every repurposed command is logged with the current selection and its control id as the
        /// action name, and Excel still runs the command because cancelDefault is false.
        /// </summary>
        public void repurpose(IRibbonControl control, ref Boolean cancelDefault)
        {
            
            if (myRecordingStarted == true)
            {
                Excel.Range sel = applicationObject.ActiveWindow.RangeSelection;
                String bookName = applicationObject.ActiveWorkbook.Name;
                switch (control.Id)
                {
                    case "CellsInsertSmart":
                        // Insert and delete shift cells, which raises a SheetChange; the flag
                        // makes that event skipped instead of logged cell by cell.
                        insertOrDeleteRowOrColumn = true;
                        cellTracker.historyLog.RecordAction(cellTracker.historyLog, sel,bookName, applicationObject.ActiveSheet, control.Id);

                        
                        cancelDefault = false;
                        break;
                    case "SheetRowsInsert":
                        insertOrDeleteRowOrColumn = true;
                        cellTracker.historyLog.RecordAction(cellTracker.historyLog, sel,
                            bookName, applicationObject.ActiveSheet, control.Id);

                        
                        cancelDefault = false;
                        break;

                    case "SheetColumnsInsert":
                        insertOrDeleteRowOrColumn = true;
                        cellTracker.historyLog.RecordAction(cellTracker.historyLog, sel,
                            bookName, applicationObject.ActiveSheet, control.Id);

                        
                        cancelDefault = false;
                        break;

                    case "SheetRowsDelete":
                        insertOrDeleteRowOrColumn = true;
                        cellTracker.historyLog.RecordAction(cellTracker.historyLog, sel,
                            bookName, applicationObject.ActiveSheet, control.Id);
                        cancelDefault = false;
                        break;

                    case "SheetColumnsDelete":
                        insertOrDeleteRowOrColumn = true;
                        cellTracker.historyLog.RecordAction(cellTracker.historyLog, sel,
                            bookName, applicationObject.ActiveSheet, control.Id);
                        
                        cancelDefault = false;
                        break;
                    // Other repurposed commands are logged the same way but leave the flag clear,
                    // so their SheetChange is logged as usual.
                    default:
                        cellTracker.historyLog.RecordAction(cellTracker.historyLog, sel,
                            bookName, applicationObject.ActiveSheet, control.Id);

                        cancelDefault = false;
                        break;
                }
        
            }

            // Also covers the case where recording is off, so the command always runs.
            cancelDefault = false;
        }

        /// <summary>
        /// getEnabled enables this toggle only while recording, so the reinitialize branch is the
        /// one normally taken.
        /// </summary>
        public void toggleAction_ButtonEvent(IRibbonControl control, Boolean isPressed)
        {
            switch (control.Id)
            {
                case "toggleRange":
                    // When the toggle switches on, the new state is read from the tracker after
                    // reinitialize instead of being assumed.
                    if (cellTracker.isEnabled())
                    {
                        cellTracker.disable();
                        applicationObject.StatusBar = "Disabled Range Detection.";
                        isPressed = false;
                    }
                    else
                    {
                        if (myRecordingStarted)
                        {
                            cellTracker.reinitialize();
                        }
                        // The tracker turns itself off again for a range too large to track, and
                        // then says so in the status bar itself.
                        if (cellTracker.isEnabled())
                            applicationObject.StatusBar = "Enabled Range Detection.";
                        isPressed = true;
                    }
                    break;
                default:
                    break;
            }
            myRibbon.Invalidate();
        }

        /// <summary>
        /// The pressed state comes from the tracker, so it stays correct when the tracker disables
        /// itself.
        /// </summary>
        public bool getToggle(IRibbonControl control)
        {
            switch (control.Id)
            {
                case "toggleRange":
                    if (cellTracker.isEnabled())
                    {
                        return true;
                    }
                    return false;
                default:
                    break;
            }
            return false;
        }

        /// <summary>
        /// While recording, only stop, update heading, range toggle and the annotation box are
        /// enabled; every other control is enabled only when recording is off, and show-log also
        /// needs at least one entry. Unknown ids are disabled.
        /// </summary>
        public bool getEnabled(IRibbonControl control)
        {
            
            switch (control.Id)
            {
               
                case "recordButton":
                    if (myRecordingStarted)
                    {
                        return false;
                    }
                    return true;
                    
                case "replayButton":
                    if (myRecordingStarted)
                    {
                        return false;
                    }
                    return true;
            
                case "updateHeadingButton":
                    if (myRecordingStarted)
                    {
                        return true;
                    }
                    return false;
                case "stopButton":
                    if (myRecordingStarted)
                    {
                        return true;
                    }
                    return false;

                case "showLogButton":
                    if ((cellTracker.historyLog.getChangeCount()>0) && (!myRecordingStarted))
                        return true;
                    return false;
                    
                case "dependencyButton":
                    if (myRecordingStarted)
                    {
                        return false;
                    }
                    return true;
                case "redoButton":
                    if (myRecordingStarted)
                    {
                        return false;
                    }
                    return true;
                case "undoButton":
                    if (myRecordingStarted)
                    {
                        return false;
                    }
                    return true;
                case "mergeHistoryButton":
                    if (myRecordingStarted)
                    {
                        return false;
                    }
                    return true;
                    
                case "visualizeButton":
                    if (myRecordingStarted)
                    {
                        return false;
                    }
                    return true;
                case "toggleRange":
                    if (myRecordingStarted)
                    {
                        return true;
                    }
                    return false;
                case "annotationBox":
                    if (myRecordingStarted == false)
                    {
                        return false; 
                    }
                    return true;
                default:
                    break;
            }
            return false;
        }

        /// <summary>
        /// Stores the typed text as the current task and logs it with "N/A" as both address and old
        /// value; outside recording it is ignored.
        /// </summary>
        public void recordAnnotation(IRibbonControl control, String value)
        {
            String bookName = applicationObject.ActiveWorkbook.Name;
            if (myRecordingStarted == true)
            {
                cellTracker.historyLog.currentAnnoTask = value;
                cellTracker.historyLog.RecordAction(cellTracker.historyLog, "N/A", bookName, applicationObject.ActiveSheet, "Annotation", value, "N/A");
            }
        }

        /// <summary>
        /// Excel calls this once to get the ribbon XML, and that XML refers to this class's public
        /// callback methods by name, so renaming one breaks its control.
        /// </summary>
        string IRibbonExtensibility.GetCustomUI(string RibbonID)
        {
            return ExcelAddIn_Visio.Properties.Resources.Ribbon;
        }
        
    }
}
