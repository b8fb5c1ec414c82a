/*
 * Builds two chart worksheets from a history log and writes comments that record where cell data
 * comes from. visualize finds the history sheet and has extractGroupTimes scan it into gtList.
 * Each entry is a run of rows sharing one column-A label, with start and end times taken from
 * column G. visualize writes those runs to a new Gantt sheet and charts them, then adds a sheet
 * with a pivot table and pie chart over the log. The comment helpers all go through
 * extractAddress, which encodes a cell's sources as a count followed by "|source>share" pairs from
 * formatSourceOutput. calculateSources parses that same encoding back out of precedent cells'
 * comments.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Office.Interop.Excel;

namespace ExcelAddIn_Visio{
    class VisualizerExtension   {
        
         
        /// <summary>
        /// Replaced by each extractGroupTimes call and read by visualize right after, so its
        /// contents describe only the most recent history sheet scanned.
        /// </summary>
        private List<GroupTimes> gtList = new List<GroupTimes>();        
        private Hashtable hashColors = new Hashtable();
      

        public void visualize (Microsoft.Office.Interop.Excel.Worksheet currentHistoryWksht, Microsoft.Office.Interop.Excel.Application app) {
            
            // The sheet is looked up again by name in the active workbook, so a history sheet that
            // is not in that workbook yields null and the alert below.
            Worksheet wksht = WorksheetUtilities.getHistoryWorksheet(currentHistoryWksht.Name, app.ActiveWorkbook);
            if (wksht == null) {
                GeneralUtilities.Alert("Unable to create chart. \n Please make sure that the \n 'History log to use' is correct.");
                return;
            }

            // extractGroupTimes swallows its own errors, so failure shows up only as an empty
            // gtList, which is checked next.
            extractGroupTimes(wksht);

            if (gtList.Count == 0) {
                GeneralUtilities.Alert("Unable to create chart. \n Unable to read the history log.");
                return;
            }
            
            string vizGanttName = currentHistoryWksht.Name + " VizGantt";
            // Both target names are checked before anything is created, so a clash on either name
            // leaves the workbook unchanged.
            if (WorksheetUtilities.existsVizWorksheet(vizGanttName, app.ActiveWorkbook)) {
                GeneralUtilities.Alert("Unable to create charts. \n Please rename this viz worksheet: " + vizGanttName);
                return;
            }
            string vizPieName = currentHistoryWksht.Name + " VizPie";
            if (WorksheetUtilities.existsVizWorksheet(vizPieName, app.ActiveWorkbook)) {
                GeneralUtilities.Alert("Unable to create charts. \n Please rename this viz worksheet: " + vizPieName);
                return;
            }
            
            try {
                // Sheets.Add inserts before the given sheet. With N sheets, the Gantt sheet goes
                // in at position N, pushing the old last sheet to N+1. The pie sheet is later
                // inserted before the sheet now at N, which is the Gantt sheet. The final order is
                // pie, Gantt, then the old last sheet.
                int numOfSheets = app.Sheets.Count;
                Sheets xlSheets = app.ActiveWorkbook.Sheets;
                Worksheet newWorksheetGantt = (Worksheet)xlSheets.Add(xlSheets[numOfSheets]);
            
                newWorksheetGantt.get_Range("A1", "A1").Formula = "Task";
                newWorksheetGantt.get_Range("B1", "B1").Formula = "Start";
                newWorksheetGantt.get_Range("C1", "C1").Formula = "Duration";
            
                string colCell = null;
                // Row 1 holds the headers, so group rows start at 2, one per gtList entry, in the
                // order the groups appear in the log.
                long row = 2;
                foreach (GroupTimes gt in gtList){
                    colCell = "A"+row.ToString();
                    newWorksheetGantt.get_Range(colCell, colCell).Formula = gt.getGroupDescription();            
                    colCell = "B"+row.ToString();
                    // Written as unpadded H:M:S text, so a start of 09:05:03 is written as
                    // "9:5:3", and Excel parses it into a time.
                    newWorksheetGantt.get_Range(colCell, colCell).Formula = gt.getBeginningTime().Hour + ":" + gt.getBeginningTime().Minute + ":" + gt.getBeginningTime().Second;
                    colCell = "C"+row.ToString();
                    newWorksheetGantt.get_Range(colCell, colCell).Formula = gt.getDuration().ToString();
                    row++;   
                }
                
                CustomChart chartGantt = new CustomChart();
                
                newWorksheetGantt.Name = vizGanttName;
                // The check is case-sensitive; only names containing exactly "Master History" get
                // the master tab colour.
                if (currentHistoryWksht.Name.Contains("Master History")){
                    newWorksheetGantt.Tab.Color = Constants.MASTER_HISTORY_COLOR;
                }
                else {
                    newWorksheetGantt.Tab.Color = Constants.HISTORY_COLOR;
                }
                Microsoft.Office.Interop.Excel.Range firstCell = newWorksheetGantt.Cells[1, 1];
                // row was incremented after the last row, so row - 1 is the last written row; the
                // range covers the header plus every group.
                Microsoft.Office.Interop.Excel.Range lastCell = newWorksheetGantt.Cells[row - 1, 3];
                chartGantt.createGanttChart(app, newWorksheetGantt, newWorksheetGantt.get_Range(firstCell, lastCell));
            
                long lastLogRow = WorksheetUtilities.getLastRow(wksht, Constants.HISTORY_START_ROW, Constants.HISTORY_COL_USER);
                // Builds an R1C1-style range suffix running from the log's heading row in column 1
                // to the last log row in the user column. For example, heading row 2, last row 50
                // and user column 7 give "!R2C1:R50C7".
                string fromPivotTable = "!R" + Constants.HISTORY_HEADING_ROW + "C1" + ":R" + lastLogRow + "C" + Constants.HISTORY_COL_USER;        
                Worksheet newWorksheetPie = (Worksheet)xlSheets.Add(xlSheets[numOfSheets]);
                newWorksheetPie.Name = vizPieName;
                if (currentHistoryWksht.Name.Contains("Master History")){
                    newWorksheetPie.Tab.Color = Constants.MASTER_HISTORY_COLOR;
                }
                else {
                    newWorksheetPie.Tab.Color = Constants.HISTORY_COLOR;
                }

                CustomChart chartPie = new CustomChart();
                chartPie.createPivotTable(app, wksht, newWorksheetPie, fromPivotTable);                
                // The pivot table is placed from row 1, column 1 of the new sheet, so its last
                // used row in column 1 bounds the data the pie chart reads.
                long lastRow = WorksheetUtilities.getLastRow(newWorksheetPie, 1, 1);                
                chartPie.createPieChart(app, newWorksheetPie, lastRow);

            }catch (Exception e){
                // A failure partway through leaves any sheets already added in the workbook; only
                // the message is shown.
                GeneralUtilities.Alert("Unable to create charts. \n " + e.Message);
            }        
                
        }
          

        /// <summary>
        /// Groups consecutive rows by their column-A label. Only non-empty A cells can start a new
        /// group; rows with an empty A cell stay in the current group. A group's time span runs
        /// from column G of its first row to column G of its last row.
        /// </summary>
        private void extractGroupTimes(Worksheet histSheet) {            
            Microsoft.Office.Interop.Excel.Range taskCell = null;
            Microsoft.Office.Interop.Excel.Range timeCell = null;
            Microsoft.Office.Interop.Excel.Range startCell = null;
            Microsoft.Office.Interop.Excel.Range endCell = null; 
           
            gtList = new List<GroupTimes>();
                      
            long i = Constants.HISTORY_START_ROW;
            string groupLabel = " ";
            string label = " ";
            string groupStartRow = " ";
            string groupEndRow = " ";
            string startAddress = " ";
            string endAddress = " ";

            try {
                string address = "G" + i;
                timeCell = histSheet.get_Range(address, address);
                address = "A" + i;

                GroupTimes gTimes = null;
                groupStartRow = i.ToString();

                // The scan stops at the first row whose column G is empty, so that column alone
                // marks the end of the log.
                while (timeCell.Value != null) {
                    taskCell = histSheet.get_Range(address, address);
                    if (taskCell.Value != null) {
                        label = taskCell.Formula;
                        // A new group begins only when the label differs from the previous one. A
                        // label that reappears after a different label therefore forms a separate
                        // group.
                        if (!label.Equals(groupLabel)) {

                            groupEndRow = (i - 1).ToString();
                            // At the start row there is no earlier group to close, so only the
                            // label and start row are recorded.
                            if (i != Constants.HISTORY_START_ROW) {

                                // groupStartRow is the first row of the group being closed and
                                // groupEndRow its last row; e.g. a group in rows 3 to 5 closed at
                                // row 6 reads G3 as start and G5 as end.
                                startAddress = "G" + groupStartRow;
                                endAddress = "G" + groupEndRow;

                                startCell = histSheet.get_Range(startAddress, startAddress);
                                endCell = histSheet.get_Range(endAddress, endAddress);

                                // A G cell that does not hold a date throws on this cast. The
                                // catch below then ends the scan, keeping only the groups added
                                // before it.
                                DateTime initialTime = (DateTime)startCell.Value;
                                DateTime finalTime = (DateTime)endCell.Value;

                                gTimes = new GroupTimes(groupLabel, initialTime, finalTime);
                                gtList.Add(gTimes);

                            }

                            // The next group's first row is the row holding the new label.
                            groupStartRow = i.ToString();
                            groupLabel = label;
                        }
                    }

                    i++;
                    address = "G" + i;
                    timeCell = histSheet.get_Range(address, address);

              
                    address = "A" + i;
                }

                // After the loop, i is the first empty row, so i - 1 is the last log row, and the
                // still-open group is closed here.
                groupEndRow = (i - 1).ToString();

                // groupStartRow is set to "3" before the loop, so this branch only runs if that value
                // is changed.
                if (groupStartRow.Equals(" ")) groupStartRow = "3";
                startAddress = "G" + groupStartRow;
                endAddress = "G" + groupEndRow;

                startCell = histSheet.get_Range(startAddress, startAddress);
                endCell = histSheet.get_Range(endAddress, endAddress);
 
                // If the very first G cell is empty, the loop never runs. The end row is then one
                // above the start row, and casting its value throws. gtList stays empty and
                // visualize reports that the log cannot be read.
                DateTime init = (DateTime)startCell.Value;
                DateTime end = (DateTime)endCell.Value;

                gTimes = new GroupTimes(groupLabel, init, end);
                gtList.Add(gTimes);
 
            } catch (Exception) {
            }
            
        }

       
        /// <summary>
        /// Returns an encoded source string for toExtract. Single-source forms give
        /// "1|name&gt;100%", a formula gives the aggregated sources of its precedents, and anything
        /// else gives "". The branches are tested in order, so a VLOOKUP formula takes the VLOOKUP
        /// branch even though it also contains "=".
        /// </summary>
        private string extractAddress (Worksheet wksht, Range cell, string toExtract){
            
            string result = "";

            if (toExtract.Contains("URL;")) {
                result = toExtract.Replace("URL;", "");
                result = result.Trim();
                result = "1" + formatSourceOutput(result, "100%");
            } else if (toExtract.ToLower().Contains("vlookup")){                
                // The source is the sheet part of the second argument. For example,
                // "=VLOOKUP(A1,Sheet2!A:B,2)" yields "Sheet2" and then "1|Sheet2>100%".
                string[] lookup = toExtract.Split(',');
                string[] sp = lookup[1].Split('!');

                result = sp[0].Trim();
                result = "1" + formatSourceOutput(result, "100%");
            } else if (toExtract.ToLower().Contains("pt:")) {
                /*
                   PT: Pivot1
                    In case of comment referencing a pivot table the name of the PT has to be inserted with "PT:" prefix
                */
                string[] ptSource = toExtract.Split(':');
                // Only the text between the first and second colon is kept. For example, "PT:
                // Sheet1!R1C1:R10C5" yields " Sheet1!R1C1", then "Sheet1" after splitting on "!"
                // and trimming.
                string[] sp = ptSource[1].Split('!');

                result = sp[0].Trim();
                result = "1" + formatSourceOutput(result, "100%");
            } else if (toExtract.StartsWith("[")) {
                // Text starting with "[" is kept whole as the source, as in the "[workbook]sheet"
                // name built by addCommentOriginal.
                result = toExtract;
                result = "1" + formatSourceOutput(result, "100%");
            } else if (toExtract.ToLower().Contains("=")) {
                result = calculateSources(wksht, cell);
            }

            result = result.Trim();
            return result;
        }


        /// <summary>
        /// Counts the sources named in the comments of the cell's precedents and reports each
        /// source's share. Any exception, including one from reading Precedents or from parsing a
        /// comment, makes the whole result "".
        /// </summary>
        private string calculateSources(Worksheet wksht, Range cell) {

            try {
                string resultSources = "";
                
                string cellValue = cell.Formula;
                Microsoft.Office.Interop.Excel.Range range = cell.Precedents;
                Hashtable dataSourcesHash = new Hashtable();

                string commentRange = "";
                string[] sourceNumber;

                double sourceCount = 0;
                foreach (Microsoft.Office.Interop.Excel.Range precedentCell in range) {
                    if (precedentCell != null) {

                        if (precedentCell.Comment != null) {
                            commentRange = precedentCell.Comment.Text(Type.Missing, Type.Missing, Type.Missing);
                            
                            if (commentRange != null && commentRange != " "){
                                // The comment is expected in the encoding formatSourceOutput
                                // produces: "count|source>share". For example, "1|Sheet2>100%"
                                // splits into "1", "Sheet2" and "100%".
                                sourceNumber = commentRange.Split('|', '>');
                                int sourceLinks = int.Parse(sourceNumber[0]);
                                
                                // Comments listing more than one source are skipped, so they add
                                // nothing to the count or the total.
                                if (sourceLinks == 1) { //we only consider Comments with one source
                                    commentRange = sourceNumber[1].Trim();
                                    
                                    // Hashtable values are boxed doubles, so a count is updated by
                                    // removing and re-adding the key.
                                    if (dataSourcesHash.ContainsKey(commentRange)) {
                                        sourceCount = (double)dataSourcesHash[commentRange];
                                        sourceCount++;
                                        dataSourcesHash.Remove(commentRange);
                                        dataSourcesHash.Add(commentRange, sourceCount);
                                    } else {
                                        sourceCount = 1;
                                        dataSourcesHash.Add(commentRange, sourceCount);
                                    }
                                }
                            }
                        }
                    }
                }

                //updating total counts 
                double totalPrecedents = 0;
                IDictionaryEnumerator id1 = dataSourcesHash.GetEnumerator();
                while (id1.MoveNext())  {
                    totalPrecedents = totalPrecedents + (double)id1.Value;
                }
                
                double currentPercentage = 0;
                // The result starts with the number of distinct sources. For example, two
                // precedents from A and one from B give "2|A>66.7%|B>33.3%", in the Hashtable's
                // enumeration order. With no usable comments, the result is just "0".
                resultSources = dataSourcesHash.Count.ToString();
                id1 = dataSourcesHash.GetEnumerator();
                while (id1.MoveNext()){
                    commentRange = (string)id1.Key;
                    currentPercentage = (double)id1.Value/totalPrecedents;
                    //already contains the separators:
                    resultSources += formatSourceOutput(commentRange, currentPercentage.ToString("0.0%"));
                }

                return resultSources;
            } catch (Exception) {
                return ""; 
            }
        }


        /// <summary>
        /// Produces the "|source&gt;share" piece that calculateSources later splits on "|" and
        /// "&gt;". Callers put the count in front.
        /// </summary>
        private string formatSourceOutput(string source, string distribution) {
            return "|" + source +
                   ">" + distribution;            
        }
        

        /// <summary>
        /// The encoded address is computed once from the given text, and the same comment is
        /// attached to every cell in the range.
        /// </summary>
        private void addCommentWeb(Worksheet wksht, string url, string cellRange) {
            Microsoft.Office.Interop.Excel.Range cell = wksht.get_Range(cellRange, Type.Missing);
            string address = extractAddress(wksht, cell, url);
            foreach (Microsoft.Office.Interop.Excel.Range c in cell){
                c.AddComment(address);
            }
        }
        

        /// <summary>
        /// Each cell is encoded from its own formula. Any existing comment is deleted first, so the
        /// cell ends up with only the new comment. A constant cell with no "=" gets an empty
        /// comment.
        /// </summary>
        private void addCommentFormula(Worksheet wksht, Microsoft.Office.Interop.Excel.Range cellRange) {
            string c = "";
            string address = "";
            foreach (Microsoft.Office.Interop.Excel.Range cell in cellRange){
                c = cell.Formula;
                address = extractAddress(wksht, cell, c);
                if (cell.Comment != null) {
                    cell.Comment.Delete();
                }
                cell.AddComment(address);
            }
        }
                

        private void addCommentOriginal(Microsoft.Office.Interop.Excel.Workbook wkbk, Worksheet wksht, Microsoft.Office.Interop.Excel.Range cellRange) {
            // The text starts with "[", so every cell in the range gets "1|[workbook]sheet>100%"
            // naming the sheet itself as the source.
            string address = extractAddress(wksht, cellRange, "[" + wkbk.Name + "]" + wksht.Name);
            foreach (Microsoft.Office.Interop.Excel.Range cell in cellRange){
                cell.AddComment(address);                
            }
        }
                

        private void addCommentPivot(Worksheet wksht, Microsoft.Office.Interop.Excel.Range cellRange) {

           GeneralUtilities.Alert("Converting pivot table into text to assign data source"); 
           Microsoft.Office.Interop.Excel.PivotTables pvts = (Microsoft.Office.Interop.Excel.PivotTables)wksht.PivotTables(Type.Missing);
           
           if (pvts.Count > 0){
               
               // Only the first pivot table on the sheet supplies the source name, whatever range
               // is passed in.
               string pName = (string)pvts.Item(1).SourceData;

               cellRange.Copy(Type.Missing);
               // Pasting values and number formats over the copied range replaces the pivot table
               // cells there with plain values that can hold their own comments.
               cellRange.PasteSpecial(XlPasteType.xlPasteValuesAndNumberFormats, XlPasteSpecialOperation.xlPasteSpecialOperationNone, Type.Missing, Type.Missing);

               string address = "";
               foreach (Microsoft.Office.Interop.Excel.Range cell in cellRange){
                    address = "PT: " + pName;                                             
                    // This goes through the "pt:" branch of extractAddress, so every cell gets the
                    // same "1|name>100%" comment derived from the pivot table's source data.
                    address = extractAddress(wksht, cellRange, address);
                    cell.AddComment(address);
               }
               
           } else {
             GeneralUtilities.Alert("Can't detect name of pivot table");
               
           }
        }

           
    }
}
