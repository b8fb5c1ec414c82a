/*
 * Records Excel change events as ChangeEntry objects in an in-memory list, each stamped with the
 * Windows user name captured at construction, while the range-based RecordAction also appends an
 * XML-style action block to a text buffer. showLog turns the list into a new worksheet: heading
 * rows, one row per entry, a task column carried down from annotation rows, and row groups under
 * each task change. It then empties the list and names the sheet with a number and a '|'
 * delimiter. mergeHistory parses that number from each log sheet name to copy the logs in numeric
 * order into one "Master History" sheet. The ribbon methods resolve the sheet named in
 * currentHistoryWksht and hand it, with currentVersion, to the reversion, dependency and
 * visualizer helpers, so callers set those two fields first.
 */
using System;
using Excel = Microsoft.Office.Interop.Excel;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Collections;
using System.Security.Principal;

namespace ExcelAddIn_Visio
{
    /// <summary>
    /// Holds the pending change list, which grows through the RecordAction overloads and is emptied
    /// by showLog, plus the helper objects that the ribbon methods delegate to.
    /// </summary>
    class HistoryLog
    {
        //Extension Variables:
        private ReversionExtension reversionExtension;
        private DependencyExtension dependencyExtension;
        private VisualizerExtension visualizerExtension;

        //ExcelAddIn Object for Application access
        private Microsoft.Office.Interop.Excel.Application applicationObject;
        
        //Data Members
        private List<ChangeEntry> changeList;
        /// <summary>
        /// Maps "workbook!worksheet" keys to the heading row of that sheet; getFieldName unboxes
        /// the value as int, so entries must hold int values, and a missing key makes the lookup
        /// fail, which getFieldName turns into a blank field name.
        /// </summary>
        public Hashtable hashHeading = new Hashtable();
        /// <summary>
        /// Reset to an empty string by showLog after each log sheet is written.
        /// </summary>
        public String currentAnnoTask;
        /// <summary>
        /// Largest log number found by the last getWorksheetMatches call; mergeHistory loops up to
        /// it, so getWorksheetMatches must run before that loop.
        /// </summary>
        private int highestWorksheetNum = 0;
        /// <summary>
        /// currentVersion and currentHistoryWksht are read by the ribbon methods;
        /// currentHistoryWksht is a sheet name looked up in the active workbook.
        /// </summary>
        public String currentVersion ="";
        public String currentHistoryWksht ="";
        /// <summary>
        /// Text buffer of action blocks: Write_OpenTag resets it with an opening eventlog line, and
        /// the range-based RecordAction appends to it.
        /// </summary>
        StringBuilder myEventString;
        /// <summary>
        /// Identity taken once in the constructor; its Name is written into each entry, so entries
        /// logged by this instance carry that same user.
        /// </summary>
        private WindowsIdentity user;

        //Constructor
        public HistoryLog(Excel.Application thisApp)
        {
            changeList = new List<ChangeEntry>();
            myEventString = new StringBuilder();
            applicationObject = thisApp;

            user = WindowsIdentity.GetCurrent();

            // The reversion helper is the one given the application object; undo, redo and the
            // undo count all go through it.
            reversionExtension = new ReversionExtension(applicationObject);
            dependencyExtension = new DependencyExtension();
            visualizerExtension = new VisualizerExtension();
            
        }//end constructor

        #region Functions For Ribbon Buttons
        /// <summary>
        /// Undo the selected version in the task pane
        /// </summary>
        public void undoSelectedHistory()
        {
            Excel.Worksheet worksheet;
            // Undo works on the sheet whose name is in currentHistoryWksht, looked up in the
            // active workbook, and on the version in currentVersion, so both fields must be set
            // beforehand.
            worksheet = WorksheetUtilities.getHistoryWorksheet(currentHistoryWksht,
                                                                 applicationObject.ActiveWorkbook);

            reversionExtension.undo(worksheet,currentVersion);
            
        }//end undoSelected
        /// <summary>
        /// Redo the selected version in the taks pane
        /// </summary>
        public void redoSelectedHistory()
        {
            // Same lookup as undo; redo receives the same sheet and version fields.
            Excel.Worksheet worksheet;
            worksheet = WorksheetUtilities.getHistoryWorksheet(currentHistoryWksht,
                                                                 applicationObject.ActiveWorkbook);

            reversionExtension.redo(worksheet, currentVersion);
        }//end redoSelected
        /// <summary>
        /// Visualize the spreadsheet log to take advantage of dependency graph capabilities
        /// </summary>
        public void visualizeLog()
        {
            Excel.Worksheet worksheet;
            worksheet = WorksheetUtilities.getHistoryWorksheet(currentHistoryWksht,
                                                                 applicationObject.ActiveWorkbook);
            // When the lookup returns null, visualization is skipped without a message.
            if (worksheet != null)
                visualizerExtension.visualize(worksheet, applicationObject);
        }//end visualizeLog
        /// <summary>
        /// Check the dependencies of the selected version in the taskpane
        /// </summary>
        public void checkDependencies()
        {
            // Unlike undo and redo, this passes the sheet name and the workbook rather than a
            // resolved sheet.
            dependencyExtension.checkDependencies(currentVersion,
                                                    currentHistoryWksht,
                                                    applicationObject.ActiveWorkbook);
        }//end checkDependencies

        #endregion

        #region Log Functions
        /// <summary>
        /// Counts the total number of changes that are in the log
        /// </summary>
        /// <returns>The Total number of log entries</returns>
        public int getChangeCount()
        {
            // Counts only entries recorded since the last showLog, because showLog replaces the
            // list with an empty one after writing it.
            return changeList.Count;
        }//end getChangeCount

        /// <summary>
        /// Determines the number of Undo operations that have been performed up
        /// to this point.
        /// </summary>
        /// <returns>The number of Undo operations</returns>
        public int getUndoCounter()
        {
            return reversionExtension.getUndoCounter();
        }//end getUndoCounter

        #endregion
        //LOGGER: Methods required by Logger interface:
        public void Write_OpenTag()
        {
            // Clearing first means actions appended since the last call are dropped and the buffer
            // restarts with the opening tag and a blank line.
            myEventString.Clear(); 
            myEventString.AppendLine("<eventlog>");
            myEventString.AppendLine("");
            
        }//end Write_OpenTag
        /// <summary>
        /// Writes the change log worksheet, clears the change list, and changes the worksheet to history log
        /// </summary>
        public void showLog()
        {
            
            try
            {
                // With an empty list the method alerts and returns before any sheet is added, so
                // no blank log sheet is created.
                if (changeList.Count == 0)
                {
                    GeneralUtilities.Alert("There are no recorded events to show.");
                    return;
                }

                // Sheets.Add takes the sheet to insert before as its first argument, so the new
                // log goes just ahead of the last sheet; the application's Sheets collection
                // refers to the active workbook.
                int aIndex= applicationObject.Sheets.Count;
                Excel.Sheets sheets= applicationObject.ActiveWorkbook.Sheets;
                Excel.Worksheet histSheet= (Excel.Worksheet)sheets.Add(sheets[aIndex]);

                // The heading fills rows 1 and 2, and writeHistoryLog fills columns B to J from
                // HISTORY_START_ROW down; column A stays empty for writeAnnotationColumn.
                writeHistoryHeading(histSheet);
                writeHistoryLog(histSheet);
                
                //important to call add annotation columns first,
                //then add the annotation group.
                writeAnnotationColumn(histSheet);
                // Grouping compares the task text in column A, which exists only after
                // writeAnnotationColumn has filled it.
                addAnnotationGroup(histSheet);

                //clear change list
                changeList = new List<ChangeEntry>();

                // The list is emptied only after the sheet is written, so an exception thrown
                // earlier leaves the entries in place for another attempt; currentAnnoTask is
                // reset along with it.
                currentAnnoTask = "";
                //Rename worksheet as "HistoryLog" with unique sheet number

                histSheet.Name =getWorksheetName("History Log", applicationObject.ActiveWorkbook);
                // The tab color marks history sheets; the name set just above, such as "History
                // Log2|", carries the number and '|' that mergeHistory later parses.
                histSheet.Tab.Color = Constants.HISTORY_COLOR;
                
            }
            catch (Exception e)
            {
                // Any exception from the workbook calls ends here as an alert with the exception
                // message; a sheet added before the failure stays in the workbook.
                GeneralUtilities.Alert("Unable to show the history log. \n " + e.Message);
            }
            

        }//end showLog
        /// <summary>
        /// Logs an event described by a range: the address, event name and time go into the text
        /// buffer, and for the event names handled below a ChangeEntry is also added; other event
        /// names reach the buffer only.
        /// </summary>
        public void RecordAction(Object source, Excel.Range range, string wkbk, Excel.Worksheet wksht, string evt)
        {
            
            try
            {
                // The address is absolute A1 style because get_Address defaults to absolute rows
                // and columns, e.g. "$A$1:$B$3"; the same call is repeated below for the buffer
                // and several entries.
                String rangeString = range.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);

                // The buffer is written before any entry is built, so if building an entry throws,
                // the action stays in the buffer while the exception is swallowed and no entry is
                // added.
                myEventString.AppendLine("<action>");
                myEventString.AppendLine("<event>" + evt + "</event>");
                myEventString.AppendLine("<resource>" + range.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing) + "</resource>");
                myEventString.AppendLine("<timestamp>" + DateTime.Now.ToString() + "</timestamp>");
                myEventString.AppendLine("</action>");
                myEventString.AppendLine("");

                ChangeEntry changeEntry;
                String curVal;
                String oldVal;
                String [] tmp ;



                // Annotation entries use the constructor without current and old values; the range
                // address is kept as the resource.
                if (evt.Equals("Annotation") ){
                    changeEntry = new ChangeEntry(evt, wkbk, wksht,rangeString, DateTime.Now);
                    changeEntry.setUserName(user.Name);
                    changeList.Add(changeEntry);
                }//end Annotation
                else if (evt.Equals("SheetRowsInsert"))
                {
                    // Row and column inserts and deletes store the fixed strings "1" and "-1" as
                    // current and old values rather than cell contents.
                    curVal = "1";
                    oldVal = "-1";

                    changeEntry = new ChangeEntry(evt, wkbk, wksht, 
                                         range.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing), 
                                         DateTime.Now,
                                         curVal, oldVal);
                    changeEntry.setUserName(user.Name);
                    changeList.Add(changeEntry);
                }//end rows insert
                else if (evt.Equals("SheetColumnsInsert"))
                {
                    curVal = "1";
                    oldVal = "-1";

                    changeEntry = new ChangeEntry(evt, wkbk, wksht, 
                                         range.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing), 
                                         DateTime.Now,
                                         curVal, oldVal);
                    changeEntry.setUserName(user.Name);
                    changeList.Add(changeEntry);
                }//end columns insert
                else if (evt.Equals("SheetColumnsDelete")){
                    curVal = "1";
                    oldVal = "-1";

                    changeEntry = new ChangeEntry(evt, wkbk, wksht, 
                                         range.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing), 
                                         DateTime.Now,
                                         curVal, oldVal);
                    changeEntry.setUserName(user.Name);
                    changeList.Add(changeEntry);
                }//columns deleted
                else if (evt.Equals("SheetRowsDelete"))
                {
                    curVal = "1";
                    oldVal = "-1";

                    changeEntry = new ChangeEntry(evt, wkbk, wksht,
                                         range.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing),
                                         DateTime.Now,
                                         curVal, oldVal);
                    changeEntry.setUserName(user.Name);
                    changeList.Add(changeEntry);

                    // EntireRow spans all columns of the sheet, so this visits each cell in the
                    // deleted rows and adds one "Cell Deleted" entry per cell with a non-empty
                    // formula, holding that formula as the old value and "1" as the current value.
                    foreach (Excel.Range cel in range.EntireRow.Cells)
                    {
                        // An empty cell's Formula is an empty string, so blank cells add no entry.
                        if (cel.Formula.ToString().Length != 0)
                        {
                            changeEntry = new ChangeEntry("Cell Deleted", wkbk, wksht, 
                                                          cel.get_Address(Type.Missing,
                                                                          Type.Missing,
                                                                          Excel.XlReferenceStyle.xlA1,
                                                                          Type.Missing,
                                                                          Type.Missing), 
                                                          DateTime.Now, curVal, cel.Formula);
                            changeEntry.setUserName(user.Name);
                            changeList.Add(changeEntry);

                        }
                    }
                }//end rows deleted
                else if (evt.Equals("Copy") || evt.Equals("Cut") || evt.Equals("Paste"))
                {
                        oldVal = "";
                        curVal = "";
                        // Splitting on '$' removes the absolute markers: "$A$1:$B$3" splits into
                        // A, 1:, B and 3, which ConvertStringArrayToString turns back into one
                        // string; without a leading '$', getFieldName gives these entries a blank
                        // field name.
                        tmp = rangeString.Split(new char[] { '$' }, StringSplitOptions.RemoveEmptyEntries);
                        rangeString = GeneralUtilities.ConvertStringArrayToString(tmp);

                        changeEntry = new ChangeEntry(evt, wkbk, wksht, 
                                                      rangeString, 
                                                      DateTime.Now,
                                                      curVal, oldVal);
                        changeEntry.setUserName(user.Name);
                        changeList.Add(changeEntry);

                }//end copy, cut, paste

            }
            catch (Exception e) { }//IGNORE, IGNORE, IGNORE



        }//RecordAction with string evt

        /// <summary>
        /// Logs a single value change at an address given as text; values are stored as strings,
        /// with a null becoming a single space, e.g. curVal null and oldVal 5 give " " and "5".
        /// </summary>
        public void RecordAction(Object source, String range, String wkbk, Excel.Worksheet wksht, String evt, Object curVal, Object oldVal)
        {
            try
            {
                String cVal = " ";
                String oVal = " ";

                if (curVal != null)
                    cVal = curVal.ToString();

                if (oldVal != null)
                    oVal = oldVal.ToString();

                
                    // Any failure here, including in ToString, is swallowed and the entry is
                    // dropped.
                    ChangeEntry changeEntry = new ChangeEntry(evt, wkbk, wksht, range, DateTime.Now, cVal, oVal);
                    changeEntry.setUserName(user.Name);
                    changeList.Add(changeEntry);
                

            }
            catch (Exception e) { }


        }//RecordAction with Object curVal
        /// <summary>
        /// Takes an entry built by the caller and overwrites its user name with this instance's
        /// user; there is no try block, so a null entry throws to the caller.
        /// </summary>
        public void RecordAction(ChangeEntry changeEntry)
        {
            changeEntry.setUserName(user.Name);
            changeList.Add(changeEntry);

        }//end RecordAction from external source
        /// <summary>
        /// Merge history logs in a workbook (except "Viz" for Visualization)
        /// </summary>
        public void mergeHistory()
        {
            // Counts sheets whose names contain "History Log" but not "Viz"; the count includes
            // names without a '|' number, which the match step rejects, so two or more here can
            // still merge fewer sheets.
            int numOfHistoryLogs = getNumHistoryWorksheet("History Log", applicationObject.ActiveWorkbook);

            if (numOfHistoryLogs == 0)
            {
                GeneralUtilities.Alert("There are no history logs to merge");
            }
            else if (numOfHistoryLogs == 1)
            {
                GeneralUtilities.Alert("There is only one history log in this file.");
            }
            else
            {
                // Maps each log number to its sheet name and sets highestWorksheetNum, which
                // bounds the copy loop below; it alerts for names it cannot use.
                Hashtable knownNums = getWorksheetMatches("History Log", applicationObject.ActiveWorkbook);

                Excel.Sheets worksheets = applicationObject.ActiveWorkbook.Sheets;

                int aIndex= applicationObject.Sheets.Count;
                // As in showLog, the merged sheet is inserted before the last sheet and gets the
                // standard two heading rows first.
                Excel.Worksheet histSheet= (Excel.Worksheet)worksheets.Add(worksheets[aIndex]);

                writeHistoryHeading(histSheet);
                String tmpWrkSt = "";
                Excel.Worksheet ws = null;
                // Walking numbers 0 to highestWorksheetNum copies the logs in ascending number
                // rather than tab order, skipping missing numbers; logs 1, 3 and 4 are copied as
                // 1, 3, 4.
                for (int i = 0; i <= highestWorksheetNum;i++)
                {
                    if (knownNums.ContainsKey(i))
                    {
                        tmpWrkSt = (String)knownNums[i];
                        // The name is resolved again in the active workbook; a null result skips
                        // that log.
                        ws = WorksheetUtilities.getHistoryWorksheet(tmpWrkSt, applicationObject.ActiveWorkbook);

                        if (ws != null)
                        {
                            WorksheetUtilities.copyWorksheetContents(ws, histSheet);

                        }



                    }

                }

                // No writeAnnotationColumn pass runs on the merged sheet, so grouping uses
                // whatever text column A holds after the copies.
                addAnnotationGroup (histSheet);
                //Rename worksheet as "Master History" with Unique Number
                if (WorksheetUtilities.getHistoryWorksheet("Master History", applicationObject.ActiveWorkbook) == null)
                    histSheet.Name = "Master History";
                else
                {
                    // With "Master History" taken, numbering starts at 2 and climbs to the first
                    // free name, e.g. if "Master History 2" also exists the sheet becomes "Master
                    // History 3".
                    int val=2;
                    while (WorksheetUtilities.getHistoryWorksheet("Master History "+val, 
                                                      applicationObject.ActiveWorkbook)!=null)
                    {
                        val++;
                    }

                    histSheet.Name = "Master History " + val;
                }

                // Merged sheets get a gold tab, while single logs use Constants.HISTORY_COLOR.
                histSheet.Tab.Color = Color.Gold;

           }
        }//end mergeHistory

        /// <summary>
        /// Returns the heading text for a cell address: for "$C$7" it reads the character after the
        /// leading '$' (C), looks up the heading row for "fileName!sheet" in hashHeading and
        /// returns the value at C plus that row, e.g. C2 for row 2. An address without a leading
        /// '$', a digit there as in "$7:$7", or any failure gives a single space.
        /// </summary>
        private String getFieldName(String fileName, Microsoft.Office.Interop.Excel.Worksheet worksheet,
                                         String location)
        {
            String returnName = " ";

            try
            {
                if (location.Substring(0, 1).Equals("$"))
                {
                    string col = location.Substring(1, 1);
                    bool IsNum = GeneralUtilities.IsNumeric(col);
                    if (!IsNum)
                    {
                        string wName = worksheet.Name;
                        string key = fileName + "!" + wName;
                        // Unboxing a missing key throws, which the catch below turns into the
                        // blank result.
                        int headingRow = (int)hashHeading[key];
                        string cellNum = col + headingRow;
                        Microsoft.Office.Interop.Excel.Range cellForName = worksheet.get_Range(cellNum, cellNum);
                        if (cellForName != null)
                        {
                            // get_Value is untyped here; a non-text heading fails the string
                            // assignment and also ends as a single space, while an empty heading
                            // cell gives null instead.
                            returnName = cellForName.get_Value(Type.Missing);
                        }
                    }//end if !ISNUM
                }//end if location starts with $
            }
            catch (Exception e) { }//IGNORE, IGNORE, IGNORE
            return returnName;
        }//end getFieldName



        /// <summary>
        /// Builds a new log name from the count of matching sheets plus one, followed by '|': with
        /// "History Log1|" and "History Log2|" present it returns "History Log3|". If a sheet name
        /// already contains that candidate, the number is raised again. The trailing '|' keeps
        /// "History Log1|" from matching inside "History Log11|".
        /// </summary>
        private String getWorksheetName(String worksheetName, Excel.Workbook book)
        {
            String tmpSheetName = "";
            String ws;
            int num = 0;
            foreach (Excel._Worksheet wsht in book.Worksheets)
            {
                ws = wsht.Name;
                if (ws.Contains(worksheetName) && !ws.Contains("Viz"))
                {
                    num ++;
                }

            }
            num++;
            tmpSheetName = worksheetName + num.ToString() + "|";

            foreach (Excel._Worksheet wsht in book.Worksheets)
            {
                ws = wsht.Name;
                if (ws.Contains(tmpSheetName) && !ws.Contains("Viz"))
                {
                    
                    num ++;
                    
                    tmpSheetName = worksheetName + num.ToString() + "|";
                }

            }
            
            return tmpSheetName;
        }//end getWorksheetName
        /// <summary>
        /// Counts sheets whose names contain the given text and not "Viz", with or without a '|'
        /// number.
        /// </summary>
        private int getNumHistoryWorksheet(String worksheetName, Excel.Workbook book)
        {
            String ws;
            int num = 0;
            foreach (Excel._Worksheet wsht in book.Worksheets)
            {
                ws = wsht.Name;
                if (ws.Contains(worksheetName) && !ws.Contains("Viz"))
                {
                    num++;
                }

            }
            return num;
        }//end getNumWorksheet
        /// <summary>
        /// Parses the number between the base name and the first '|' and maps it to the sheet name.
        /// The base name is taken to start the sheet name: in "History Log3|" the '|' is at index
        /// 12 and the base is 11 characters, so one character, "3", is read. Repeated or
        /// non-numeric numbers and names without '|' are alerted and left out.
        /// </summary>
        private Hashtable getWorksheetMatches(String worksheetName, Excel.Workbook book)
        {
            String worksheetNm = "";

            int numOfChars = 0;
            int startNumLoc = -1;
            int highestNumber = 0;

            Hashtable matchingNumberWorksheet = new Hashtable();
            String num = "";
            foreach (Excel._Worksheet wsht in book.Worksheets)
            {
                worksheetNm = wsht.Name;

                if (worksheetNm.Contains(worksheetName) && worksheetNm.Contains("|") && 
                    !worksheetNm.Contains("Viz"))
                {
                    startNumLoc = worksheetNm.IndexOf("|");
                    numOfChars = startNumLoc - worksheetName.Length;

                    num = worksheetNm.Substring(worksheetName.Length, numOfChars);

                    if (GeneralUtilities.IsNumeric(num) && matchingNumberWorksheet.ContainsKey(int.Parse(num)))
                    {
                        // A copy of a log, such as "History Log1| (2)", has the number of the log
                        // before it in the tab bar, so it is left out like the other sheets below.
                        GeneralUtilities.Alert("Unable to merge this worksheet \n because another log has its number: " + worksheetNm);
                    }
                    else if (GeneralUtilities.IsNumeric(num))
                    {
                        matchingNumberWorksheet.Add(int.Parse(num), worksheetNm);

                        if (highestNumber < int.Parse(num))
                            highestNumber = int.Parse(num);


                    }
                    else
                    {
                        GeneralUtilities.Alert("Unable to merge this worksheet \n because it does not have a number: " + worksheetNm);
                    }



                }
                else if (worksheetNm.Contains(worksheetName) && !worksheetNm.Contains("|"))
                {
                    GeneralUtilities.Alert("Unable to merge this worksheet \n because it does not have the '|' delimiter character: " + worksheetNm);
                }

            }
            // Stored for mergeHistory's copy loop; it stays 0 when no numbered log is found.
            highestWorksheetNum = highestNumber;
            return matchingNumberWorksheet;
        }//end getWorksheetMatches


        /// <summary>
        /// Writes the title in A1 and column headings A to L in row 2; the B to J headings match
        /// the columns writeHistoryLog fills, and a failure leaves the heading partly written
        /// without a message.
        /// </summary>
        private void writeHistoryHeading(Microsoft.Office.Interop.Excel.Worksheet histSheet)
        {
            String myRow = null;
            String curPos = null;

            try
            {
                
                 myRow = "1";
                 curPos = "A" + myRow;
                 Microsoft.Office.Interop.Excel.Range myRange = histSheet.get_Range(curPos, curPos);
                 myRange.Formula = "History Log";

                myRow = "2";
                curPos = "A" + myRow;
                myRange = histSheet.get_Range(curPos, curPos);
                myRange.Formula = "Task";
                curPos = "B" + myRow;
                myRange = histSheet.get_Range(curPos, curPos);
                myRange.Formula = "Field";
                curPos = "C" + myRow;
                myRange = histSheet.get_Range(curPos, curPos);
                myRange.Formula = "Filename";
                curPos = "D" + myRow;
                myRange = histSheet.get_Range(curPos, curPos);
                myRange.Formula = "Worksheet";
                curPos = "E" + myRow;
                myRange = histSheet.get_Range(curPos, curPos);
                myRange.Formula = "Location";
                curPos = "F" + myRow;
                myRange = histSheet.get_Range(curPos, curPos);
                myRange.Formula = "Type of Change";
                curPos = "G" + myRow;
                myRange = histSheet.get_Range(curPos, curPos);
                myRange.Formula = "Timestamp";
                curPos = "H" + myRow;
                myRange = histSheet.get_Range(curPos, curPos);
                myRange.Formula = "User";
                curPos = "I" + myRow;
                myRange = histSheet.get_Range(curPos, curPos);
                myRange.Formula = "New Value";
                curPos = "J" + myRow;
                myRange = histSheet.get_Range(curPos, curPos);
                myRange.Formula = "Old Value";
                curPos = "K" + myRow;
                myRange = histSheet.get_Range(curPos, curPos);
                myRange.Formula = "Version 1 (Y/N)";

                curPos = "L" + myRow;
                myRange = histSheet.get_Range(curPos, curPos);
                myRange.Formula = "Version 2 (Y/N)";

            }
            catch (Exception e) { }//IGNORE, IGNORE, IGNORE
        }//end writeHistoryHeading
        /// <summary>
        /// Writes one row per entry from HISTORY_START_ROW, columns B to J, in list order. Column G
        /// gets the timestamp text, and the later passes stop at the first row with an empty G, so
        /// it marks the end of the log. The result is false only when the outer loop throws;
        /// showLog does not check it.
        /// </summary>
        private Boolean writeHistoryLog(Microsoft.Office.Interop.Excel.Worksheet histSheet)
        {
            int rowNum = (int)Constants.HISTORY_START_ROW;
            String curPos = "";
            String fName = "";

            Excel.Range range = histSheet.get_Range("A1", "A1");

            try
            {
                foreach (ChangeEntry changeEntryRow in changeList)
                {
                    try
                    {
                        curPos = "B" + rowNum.ToString();
                        range = histSheet.get_Range(curPos, curPos);
                        
                        // For resources without a leading '$' the field name is a single space.
                        fName = getFieldName(changeEntryRow.getWorkbook(), changeEntryRow.getWorksheet(), changeEntryRow.getResource());
                        range.Formula = fName;

                        curPos = "C" + rowNum.ToString();
                        range = histSheet.get_Range(curPos, curPos);
                        range.Formula = changeEntryRow.getWorkbook();

                        curPos = "D" + rowNum.ToString();
                        range = histSheet.get_Range(curPos, curPos);
                        range.Formula = changeEntryRow.getWorksheet().Name;

                        curPos = "E" + rowNum.ToString();
                        range = histSheet.get_Range(curPos, curPos);
                        range.Formula = changeEntryRow.getResource();

                        curPos = "F" + rowNum.ToString();
                        range = histSheet.get_Range(curPos, curPos);
                        range.Formula = changeEntryRow.getEvent();

                        curPos = "G" + rowNum.ToString();
                        range = histSheet.get_Range(curPos, curPos);
                        range.Formula = changeEntryRow.getTimeStamp().ToString();

                        curPos = "H" + rowNum.ToString();
                        range = histSheet.get_Range(curPos, curPos);
                        range.Formula = changeEntryRow.getUserName();

                        curPos = "I" + rowNum.ToString();
                        range = histSheet.get_Range(curPos, curPos);
                        range.Formula = changeEntryRow.getCurrentValue();

                        curPos = "J" + rowNum.ToString();
                        range = histSheet.get_Range(curPos, curPos);
                        range.Formula = changeEntryRow.getOldValue();

                    }//end try
                    catch
                    {
                        // A failed entry has its partly written cells blanked and the row number
                        // is not advanced, so the next entry reuses the row and no gap appears; if
                        // the third entry fails, the fourth is written in its row.
                        deleteLogRow(rowNum, histSheet);
                        continue;
                    }
                    rowNum++;

                }//end foreach
            }
            catch (Exception e) {
                return false; }//IGNORE, IGNORE, IGNORE
            return true;
        }//end writeHistoryLog
        /// <summary>
        /// Blanks columns B to J of one row, the same cells writeHistoryLog writes, so a reused row
        /// holds no leftovers from the failed entry.
        /// </summary>
        private void deleteLogRow(int rowNum, Excel.Worksheet histSheet)
        {
            string curPos = "";
            Excel.Range range = histSheet.get_Range("A1", "A1");

            try
            {
                curPos = "B" + rowNum.ToString();
                range = histSheet.get_Range(curPos, curPos);
                range.Formula = "";

                curPos = "C" + rowNum.ToString();
                range = histSheet.get_Range(curPos, curPos);
                range.Formula = "";

                curPos = "D" + rowNum.ToString();
                range = histSheet.get_Range(curPos, curPos);
                range.Formula = "";

                curPos = "E" + rowNum.ToString();
                range = histSheet.get_Range(curPos, curPos);
                range.Formula = "";

                curPos = "F" + rowNum.ToString();
                range = histSheet.get_Range(curPos, curPos);
                range.Formula = "";

                curPos = "G" + rowNum.ToString();
                range = histSheet.get_Range(curPos, curPos);
                range.Formula = "";

                curPos = "H" + rowNum.ToString();
                range = histSheet.get_Range(curPos, curPos);
                range.Formula = "";

                curPos = "I" + rowNum.ToString();
                range = histSheet.get_Range(curPos, curPos);
                range.Formula = "";

                curPos = "J" + rowNum.ToString();
                range = histSheet.get_Range(curPos, curPos);
                range.Formula = "";


            }
            catch { }


        }//end deleteLogRow


        private void writeAnnotationColumn(Excel.Worksheet histSheet)
        {
            Excel.Range range = null;
            Excel.Range detRange = null;
            Excel.Range cellRange = null;

            int rowNum = (int)Constants.HISTORY_START_ROW;
            
            String task = " ";
            String evt = " ";
            
            try
            {

                String curPos = "G" + rowNum.ToString();
                detRange = histSheet.get_Range(curPos, curPos);
                
                while (detRange.get_Value(Type.Missing) != null)
                {
                    curPos = "F" + rowNum.ToString();
                    range = histSheet.get_Range(curPos, curPos);

                    evt = (String)range.Formula;
                    if (evt != null)
                    {
                        if ( evt.Equals("Annotation"))
                        {
                            curPos = "I" + rowNum.ToString();
                            cellRange = histSheet.get_Range(curPos, curPos);

                            // An annotation with an empty value cell resets the task to a single
                            // space, which also starts a new run for grouping.
                            if (cellRange.get_Value(Type.Missing) != null)
                            {
                                task = (String)cellRange.Formula;
                            }
                            else
                            {
                                task = " ";
                            }
                            curPos = "I" + rowNum.ToString();
                            cellRange = histSheet.get_Range(curPos, curPos);
                            cellRange.Formula = "N/A";
                        }//end if annotation

                        curPos = "A" + rowNum.ToString();
                        cellRange = histSheet.get_Range(curPos, curPos);
                        cellRange.Formula = task;

                    }//end if not null    
                    rowNum++;
                    curPos = "G" + rowNum.ToString();
                    detRange = histSheet.get_Range(curPos, curPos);
                }//end while cell values not empty

            }
            catch (Exception e) { }//IGNORE, IGNORE, IGNORE


        }//end writeAnnotationColumn
        /// <summary>
        /// Groups rows under each task change: walking while column G has a value, a row whose
        /// column A text differs starts a new run at the next row, and the previous run is grouped.
        /// For rows 3 to 6 with A = " ", "Budget", "Budget", "Budget", row 4 changes the task with
        /// no run open, so the run starts at 5; the loop ends at row 7 and rows 5 and 6 are grouped
        /// under row 4.
        /// </summary>
        private void addAnnotationGroup(Excel.Worksheet histSheet)
        {
            Excel.Range aRange = null;
            Excel.Range detRange = null;
            Excel.Range wRange = null;
            int rowNum = (int)Constants.HISTORY_START_ROW;
            
            int curNum = 0;
            String aValue =" ";
            String fValue = " ";
            String startVal = " ";
            String endVal = " ";

            try
            {
                String curPos = "G" + rowNum.ToString();
                detRange = histSheet.get_Range(curPos, curPos);
                
                curPos = "A" + rowNum.ToString();
                while (detRange.get_Value(Type.Missing) != null)
                {

                    aRange = histSheet.get_Range(curPos, curPos);

                    // An empty column A reads as "", which differs from the " " that
                    // writeAnnotationColumn writes, so the two count as different tasks.
                    if (aRange.get_Value(Type.Missing) != null)
                    {
                        fValue = (String)aRange.Formula;
                    }
                    else
                    {
                        fValue = "";
                    }
                    if (fValue.CompareTo(aValue) != 0)
                    {
                        endVal = (rowNum - 1).ToString();
                        // Until the first task change no run is open yet (rows before any
                        // annotation hold a single space, like aValue), and a run of a single row
                        // has nothing to group below its header row.
                        if (!rowNum.ToString().Equals(startVal) && !startVal.Equals(" "))
                        {
                            wRange = histSheet.get_Range("A" + startVal, "A" + endVal);
                            wRange.Rows.Group(Type.Missing, Type.Missing, Type.Missing, Type.Missing);

                        }
                        // The run starts one row after the change, leaving the row that changed
                        // the task outside the group as its visible header.
                        startVal = (rowNum + 1).ToString();
                        aValue = fValue;
                    }


                    rowNum++;
                    curPos = "G" + rowNum.ToString();
                    detRange = histSheet.get_Range(curPos, curPos);

                    // curPos is set back to column A after the G lookup so the next pass reads the
                    // task of the new row.
                    curPos = "A" + rowNum.ToString();


                }//end while cell values not empty

                // This closes the last run after the loop, which exits at the first row without a
                // timestamp; a log without any task change has no run to close.
                if (!rowNum.ToString().Equals(startVal) && !startVal.Equals(" "))
                {
                    endVal = (rowNum - 1).ToString();
                    wRange = histSheet.get_Range("A" + startVal, "A" + endVal);
                    wRange.Rows.Group(Type.Missing, Type.Missing, Type.Missing, Type.Missing);

                }

            }
            catch (Exception e) { }//IGNORE, IGNORE, IGNORE
        }//end addAnnotationGroup
    }
}
