/*
 * Drive the Data Provenance add-in end to end through a Session that replays text commands (enter
 * a cell, type into a ribbon box, click a button, select, insert, delete, switch sheet) and reads
 * back sheets, ribbon state and dialogs. Most tests start from Logged, which records edits on
 * Sheet1 and writes them to a History Log sheet. Later tests mark log rows with Y in column K, the
 * Version 1 column, and name the log and that column in the ribbon boxes before undo, redo,
 * dependency or visualize.
 */
using System.Linq;
using Xunit;

namespace ExcelAddIn_Visio.Tests
{
    public class HistoryTests
    {
        /// <summary>Records the commands on Sheet1 (heading row 1, B1 "Price", B2 10) and shows the log.</summary>
        private static Session Logged(params string[] commands)
        {
            Session session = new Session();
            session.Run("enter B1 Price", "enter B2 10");
            // A reply of "1" is queued ahead of the record click; each new recording in these
            // tests queues it again.
            session.Answer("1").Run("click recordButton");
            session.Run(commands);
            session.Run("click stopButton", "click showLogButton");
            return session;
        }

        [Fact]
        public void ShowLogWritesANumberedYellowLogSheet()
        {
            Session session = Logged("type annotationBox Task A", "enter B2 42", "enter B3 1");

            var log = session.Sheet("History Log1|");
            Assert.Contains("sheet History Log1| tab Yellow", session.Run("show History Log1|"));
            Assert.Equal("History Log", log["A1"]);
            Assert.Equal("Task Field Filename Worksheet Location Type of Change Timestamp User New Value Old Value Version 1 (Y/N) Version 2 (Y/N)",
                string.Join(" ", "ABCDEFGHIJKL".Select(c => log[c + "2"])));
            // Row 4 holds the B2 edit: field name from heading B1, new value 42, old value 10.
            // Columns G and H are left out because they hold the timestamp and the user.
            Assert.Equal(new[] { "Task A", "Price", "Book1", "Sheet1", "$B$2", "CellChange", "42", "10" }, "ABCDEFIJ".Select(c => log[c + "4"]));
            Assert.Equal(new[] { "Task A", "Task A" }, new[] { log["A3"], log["A5"] });
            // Rows 3 and 5 carry Task A as well, and rows 4-5 form a level-1 outline group.
            Assert.Contains("grouped rows 4-5 level 1", log.Keys);
            Assert.Contains("showLogButton: disabled", session.Run("ribbon"));

            // In this second recording the annotation is typed after one edit, B2 5, and the group
            // in History Log2| sits at rows 5-6.
            session.Answer("1").Run("sheet Sheet1", "click recordButton", "enter B2 5", "type annotationBox Task B", "enter B3 6", "enter B4 7", "click stopButton", "click showLogButton");
            Assert.Contains("History Log2|", session.Run("sheets"));
            Assert.Contains("grouped rows 5-6 level 1", session.Sheet("History Log2|").Keys);
        }

        [Fact]
        public void MergeCopiesEveryLogInNumberOrderIntoAGoldSheet()
        {
            Session session = Logged("enter B2 42");
            session.Answer("1").Run("sheet Sheet1", "click recordButton", "enter B2 43", "enter B3 7", "click stopButton", "click showLogButton");

            // These steps end with an 'Unable to merge this worksheet' dialog, yet Master History
            // is still built from the two numbered logs.
            session.Run("enter A1", "sheet History Log1| (2)", "click mergeHistoryButton");
            Assert.StartsWith("Data Provenance: Unable to merge this worksheet", session.Dialogs.Last());
            Assert.Contains("sheet Master History tab Gold", session.Run("show Master History"));
            // Entries read back as |Type|Location|New|Old: Log1's B2 10 to 42, then Log2's B2 42
            // to 43, then B3 set to 7 with an empty old value.
            Assert.Equal(new[] { "|CellChange|$B$2|42|10", "|CellChange|$B$2|43|42", "|CellChange|$B$3|7|" }, session.Entries("Master History"));

            // A second merge adds Master History 2 instead of writing over the first.
            session.Run("click mergeHistoryButton");
            Assert.Contains("Master History 2", session.Run("sheets"));
        }

        [Fact]
        public void MergeNeedsTwoLogs()
        {
            Session session = new Session();
            session.Run("click mergeHistoryButton");
            Assert.Equal("Data Provenance: There are no history logs to merge", session.Dialogs.Last());

            session.Run("sheet History Log1|", "click mergeHistoryButton");
            Assert.Equal("Data Provenance: There is only one history log in this file.", session.Dialogs.Last());
        }

        [Fact]
        public void UndoWritesMarkedOldValuesBackNewestFirst()
        {
            Session session = Logged("enter B2 42", "enter B2 50", "enter C2 1");
            // Rows 3 and 4 (B2 10 to 42, then 42 to 50) are marked; undoing newest first writes 42
            // and then 10, so B2 ends at 10, where oldest first would leave 42. C2, on unmarked
            // row 5, keeps 1.
            session.Run("enter K3 Y", "enter K4 Y", "type historyLogBox History Log1|", "type versionBox K", "click undoButton");

            var data = session.Sheet("Sheet1");
            Assert.Equal("10 [fill Yellow]", data["B2"]);
            Assert.Equal("1", data["C2"]);
        }

        [Fact]
        public void UndoNeedsALogNameAndAVersionColumn()
        {
            Session session = Logged("enter B2 42");

            session.Run("type historyLogBox Sheet1", "type versionBox K", "click undoButton");
            Assert.Contains("'History log to use' is correct.", session.Dialogs.Last());

            session.Run("type historyLogBox History Log1|", "type versionBox", "click undoButton");
            Assert.Contains("'Version To Run'.", session.Dialogs.Last());
        }

        [Fact]
        public void RedoWritesNewValuesAgainAndClearsTheFill()
        {
            Session session = Logged("enter B2 42", "type annotationBox Task A", "enter B3 7", "enter B4 8", "type annotationBox Task B", "enter B5 9");
            session.Run("enter K3 Y", "enter K4 Y", "type historyLogBox History Log1|", "type versionBox K", "click undoButton");
            session.Run("sheet Sheet1", "enter B3 0", "enter B5 0", "click redoButton");

            var data = session.Sheet("Sheet1");
            // Only K3 and K4 were marked, yet B3 and B4 return to 7 and 8, while B5, entered after
            // Task B was typed, keeps the 0.
            Assert.Equal(new[] { "42", "7", "8", "0" }, new[] { data["B2"], data["B3"], data["B4"], data["B5"] });
        }

        [Fact]
        public void RedoDoesMarkedInsertsAndDeletesAgain()
        {
            Session session = Logged("enter A5 x", "select 3:3", "insert", "enter C1 c", "select C:C", "delete");
            // Index 1 of an entry split on '|' is its type.
            Assert.Equal(new[] { "SheetRowInsert", "SheetColumnDelete" }, session.Entries("History Log1|").Where(e => e.Contains("$3:$3") || e.Contains("$C:$C")).Select(e => e.Split('|')[1]));
            // Rows 4 and 6 are the row insert and the column delete; C1 is filled again so the
            // redone delete has something to remove.
            session.Run("enter K4 Y", "enter K6 Y", "sheet Sheet1", "enter C1 c", "type historyLogBox History Log1|", "type versionBox K", "click redoButton");

            var data = session.Sheet("Sheet1");
            // Redoing the row-3 insert moves x from A6, where the first insert left it, to A7.
            Assert.Equal("x", data["A7"]);
            Assert.False(data.ContainsKey("C1"));
        }

        [Fact]
        public void DependenciesMarkInsertsAtOrAboveAMarkedChange()
        {
            Session session = Logged("enter A6 x", "select 5:5", "insert", "enter B7 1", "enter B2 3");
            // K5 marks the B7 edit; the row-5 insert, logged on row 4, lies at or above row 7, so
            // dependency marks K4.
            session.Run("enter K5 Y", "type historyLogBox History Log1|", "type versionBox K", "click dependencyButton");

            var log = session.Sheet("History Log1|");
            Assert.Equal("SheetRowInsert", log["F4"]);
            Assert.Equal("Y [fill Yellow]", log["K4"]);
        }

        [Fact]
        public void DependenciesNeedInsertsOrDeletesAndAValidLog()
        {
            Session session = Logged("enter B2 42");

            session.Run("enter K3 Y", "type historyLogBox History Log1|", "type versionBox K", "click dependencyButton");
            Assert.Equal("Data Provenance: No dependencies were found.", session.Dialogs.Last());

            session.Run("type historyLogBox History Log9|", "click dependencyButton");
            Assert.StartsWith("Data Provenance: Unable to Check Dependency.", session.Dialogs.Last());
        }

        [Fact]
        public void VisualizeChartsEachAnnotationRunAndPivotsTheTasks()
        {
            Session session = Logged("type annotationBox Task A", "enter B2 1", "type annotationBox Task B", "enter B3 2", "enter B4 3");
            // Timestamps on log rows 3 to 7 get fixed times so the durations are known: Task A
            // spans 10:00:00 to 10:01:00, Task B 10:05:00 to 10:09:00.
            session.Run("enter G3 10:00:00", "enter G4 10:01:00", "enter G5 10:05:00", "enter G6 10:06:00", "enter G7 10:09:00");
            session.Run("type historyLogBox History Log1|", "click visualizeButton");

            var gantt = session.Sheet("History Log1| VizGantt");
            Assert.Equal(new[] { "Task", "Start", "Duration", "Task A", "Task B" }, new[] { gantt["A1"], gantt["B1"], gantt["C1"], gantt["A2"], gantt["A3"] });
            // Start comes out unpadded (10:0:0), while duration is hh:mm:ss: 1 minute for Task A,
            // 4 minutes for Task B.
            Assert.Equal(new[] { "10:0:0", "00:01:00", "10:5:0", "00:04:00" }, new[] { gantt["B2"], gantt["C2"], gantt["B3"], gantt["C3"] });
            Assert.Contains("chart xlBarStacked source $A$1:$C$3 style 27, series 1 hidden fill, series 2 labels, legend deleted, category axis reversed", gantt.Keys);
            var pie = session.Sheet("History Log1| VizPie");
            // The pivot source R2C1:R7C8 spans the heading row through the last entry, columns A
            // to H.
            Assert.Contains("pivot PivotTable1 at $A$1 source History Log1|!R2C1:R7C8 rows Task, Filename data Count of Timestamp (xlCount of Timestamp)", pie.Keys);
            Assert.Contains("chart xlPieExploded source $A$1:$B$1 style default layout 4, series 1", pie.Keys);

            session.Run("click visualizeButton");
            Assert.Contains("Please rename this viz worksheet: History Log1| VizGantt", session.Dialogs.Last());
        }
    }
}
