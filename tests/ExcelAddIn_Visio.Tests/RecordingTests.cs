/*
 * Drives the add-in through a Session on the Excel host and checks what recording produces: the
 * dialogs shown, the ribbon state the host prints, and the log entries read back after stopping.
 * Each test builds its sheets with host commands. It queues dialog answers before the command that
 * raises them, then compares Session.Log(), which stops recording, shows the log and reads each
 * entry as Task|Type|Location|New|Old. Session.Recording() is the shortcut that clicks record and
 * answers the heading prompt with row 1.
 */
using System.Linq;
using Xunit;

namespace ExcelAddIn_Visio.Tests
{
    public class RecordingTests
    {
        /// <summary>
        /// Session.Dialogs reports an input box as title and message followed by the box's text in
        /// brackets, so " [1]" means the box opened already holding 1.
        /// </summary>
        private const string Prompt = "Data Provenance: Please enter the row number of the heading";

        [Fact]
        public void RecordAsksForTheHeadingRowUntilItIsNumeric()
        {
            // The first prompt takes "abc"; because that is not numeric, the same prompt appears
            // again and takes "2".
            Session session = new Session().Answer("abc", "2");

            string ribbon = session.Run("click recordButton", "ribbon");

            // Both prompts show " [1]", so the rejected reply does not change what is offered the
            // second time.
            Assert.Equal(new[] { Prompt + " [1]", Prompt + " [1]" }, session.Dialogs);
            // While recording, record is disabled and the other recording controls are enabled.
            Assert.Contains("recordButton: disabled", ribbon);
            Assert.Contains("stopButton: enabled", ribbon);
            Assert.Contains("updateHeadingButton: enabled", ribbon);
            Assert.Contains("toggleRange: enabled", ribbon);
            Assert.Contains("annotationBox: enabled", ribbon);
        }

        [Fact]
        public void CancelledHeadingStopsRecording()
        {
            // Session.Cancel makes the answering thread press the input box's Cancel button
            // instead of typing a reply.
            Session session = new Session().Answer(Session.Cancel);

            string ribbon = session.Run("click recordButton", "ribbon");

            // Cancelling the heading prompt ends with a stopped-recording alert, and record
            // becomes available again.
            Assert.Equal("Data Provenance: Recording stopped", session.Dialogs.Last());
            Assert.Contains("recordButton: enabled", ribbon);
        }

        [Fact]
        public void HistorySheetsAreNotRecorded()
        {
            Session session = new Session();

            // No answers are queued: the sheet name alone makes recording refuse with one alert,
            // so no heading prompt appears.
            string ribbon = session.Run("sheet Master History 2", "click recordButton", "ribbon");

            Assert.StartsWith("Data Provenance: Unable to record actions on the Master History 2 worksheet.", Assert.Single(session.Dialogs));
            Assert.Contains("recordButton: enabled", ribbon);
        }

        [Fact]
        public void CellEditsAreLoggedWithNewAndOldValue()
        {
            Session session = new Session();
            // Values entered before recording become the old values in the log; D1 and E1 only
            // widen the block copied later.
            session.Run("enter A1 5", "enter B2 10", "enter D1 1/2/2026", "enter E1 =A1");
            // B2 is entered twice with 42 but logged once, because the second entry changes
            // nothing. The formula is logged with a leading apostrophe, and the A1:B1 entry gives
            // one line per cell.
            session.Answer("1").Run("click recordButton", "enter B2 42", "enter B2 42", "enter D4 7", "enter C1 =A1+B1", "enter A1:B1 6");
            // Pasting C1:E1 back onto its own place changes no cell, so only the Copy and Paste
            // lines appear.
            session.Run("select C1:E1", "command Copy", "select C1", "command Paste");

            Assert.Equal(new[]
            {
                "|CellChange|$B$2|42|10",
                "|CellChange|$D$4|7|",
                "|CellChange|$C$1|'=A1+B1|",
                "|CellChange|$A$1|6|5",
                "|CellChange|$B$1|6|",
                "|Copy|C1:E1||",
                "|Paste|C1||",
            }, session.Log());
        }

        [Fact]
        public void BlockChangesLogEveryCellTheyChange()
        {
            Session session = new Session();
            // Sheet2 holds a, b and c inside the copied A1:C5 block; Sheet1 gets 1 in A1:A5 before
            // recording starts.
            session.Run("sheet Sheet2", "enter A1 a", "enter A2 b", "enter C1 c", "select A1:C5", "command Copy", "sheet Sheet1", "enter A1:A5 1");
            // The paste logs the command, then one line per changed cell, row by row: A1 1 to a,
            // new C1, A2 1 to b, A3 to A5 1 to empty; cells that stay the same give no line.
            session.Answer("1").Run("click recordButton", "select A1", "command Paste");

            // Clearing every row must not print an error; it logs A1, C1 and A2 with an empty new
            // value and nothing for cells already empty.
            Assert.DoesNotContain("error", session.Run("select 1:1048576", "enter 1:1048576"));
            Assert.Equal(new[]
            {
                "|Paste|A1||", "|CellChange|$A$1|a|1", "|CellChange|$C$1|c|", "|CellChange|$A$2|b|1",
                "|CellChange|$A$3||1", "|CellChange|$A$4||1", "|CellChange|$A$5||1",
                "|CellChange|$A$1||a", "|CellChange|$C$1||c", "|CellChange|$A$2||b",
            }, session.Log());
        }

        [Fact]
        public void WithRangeDetectionOffTheFormulaIsLoggedWithoutItsEqualsSign()
        {
            Session session = new Session();
            session.Run("enter B2 10");
            session.Answer("1").Run("click recordButton");

            // The toggle reports its state in the status line and on the ribbon; here it goes from
            // on to off.
            Assert.Contains("status: Disabled Range Detection.", session.Run("click toggleRange", "status"));
            Assert.Contains("toggleRange: enabled, not pressed", session.Run("ribbon"));
            // With detection off, B2's formula is logged as A1+B1, without the equals sign, and
            // C2:D2 still logs one line per cell.
            session.Run("select B2", "enter B2 =A1+B1", "select C2:D2", "enter C2:D2 5");
            Assert.Contains("status: Enabled Range Detection.", session.Run("click toggleRange", "status"));
            // Once detection is back on, the earlier formula appears as the old value with its
            // equals sign intact.
            session.Run("enter B2 3");

            Assert.Equal(new[] { "|CellChange|$B$2|A1+B1|10", "|CellChange|$C$2|5|", "|CellChange|$D$2|5|", "|CellChange|$B$2|3|=A1+B1" }, session.Log());
        }

        [Fact]
        public void RangeDetectionStaysOffForARangeTooLargeToTrack()
        {
            Session session = new Session();
            // A value far down column Z stretches the used range, so clicking the toggle leaves
            // detection off and reports why.
            session.Run("enter Z300000 x");
            session.Answer("1").Run("click recordButton", "click toggleRange");

            string state = session.Run("status", "ribbon");
            Assert.Contains("status: Range Detection has been disabled to avoid negative performance issues.", state);
            Assert.Contains("toggleRange: enabled, not pressed", state);
        }

        [Fact]
        public void RepurposedRowAndColumnCommandsAreLogged()
        {
            Session session = new Session();
            session.Run("enter A3 x", "enter B3 y", "enter A4 z");
            // Inserting above row 3 pushes z from A4 to A5, which is checked before the next
            // commands run.
            session.Answer("1").Run("click recordButton", "select 3:3", "command SheetRowsInsert");
            Assert.Equal("z", session.Sheet()["A5"]);
            // Deleting row 4 removes x and y, which the insert moved there, so each gets a Cell
            // Deleted line with its old value; z moves back to A4.
            session.Run("select 4:4", "command SheetRowsDelete", "select B:B", "command SheetColumnsInsert", "command SheetColumnsDelete");

            // The repurposed commands log the selection address with 1 and -1 in the value
            // columns.
            Assert.Equal(new[]
            {
                "|SheetRowsInsert|$3:$3|1|-1",
                "|SheetRowsDelete|$4:$4|1|-1",
                "|Cell Deleted|$A$4|1|x",
                "|Cell Deleted|$B$4|1|y",
                "|SheetColumnsInsert|$B:$B|1|-1",
                "|SheetColumnsDelete|$B:$B|1|-1",
            }, session.Log());
            Assert.Equal("z", session.Sheet("Sheet1")["A4"]);
        }

        [Fact]
        public void CopyCutAndPasteAreLoggedWithoutDollarSigns()
        {
            Session session = new Session();
            session.Run("enter B2 1", "enter C2 2");
            // Copy and Cut addresses carry no dollar signs, while CellChange addresses do; the cut
            // from C2 logs only D5's change.
            session.Answer("1").Run("click recordButton", "select B2:C2", "command Copy", "select B4", "command Paste", "select C2", "command Cut", "select D5", "command Paste");

            Assert.Equal(new[]
            {
                "|Copy|B2:C2||", "|Paste|B4||", "|CellChange|$B$4|1|", "|CellChange|$C$4|2|",
                "|Cut|C2||", "|Paste|D5||", "|CellChange|$D$5|2|",
            }, session.Log());
            // Cut followed by paste leaves C2 empty, so show prints no C2 entry.
            Assert.False(session.Sheet("Sheet1").ContainsKey("C2"));
        }

        [Fact]
        public void WholeRowAndColumnInsertsAndDeletesAreSeenByTheTracker()
        {
            Session session = new Session();
            session.Run("enter A1 1", "enter B5 2");
            // The host's plain insert and delete, unlike the repurposed commands, are logged with
            // singular type names and N/A values.
            session.Answer("1").Run("click recordButton", "select 3:3", "insert", "delete", "select B:B", "insert", "delete");

            Assert.Equal(new[]
            {
                "|SheetRowInsert|$3:$3|N/A|N/A", "|SheetRowDelete|$3:$3|N/A|N/A",
                "|SheetColumnInsert|$B:$B|N/A|N/A", "|SheetColumnDelete|$B:$B|N/A|N/A",
            }, session.Log());
        }

        [Fact]
        public void FormatChangesAreLoggedWhenTheCellIsLeft()
        {
            Session session = Session.Recording();
            // A format or alignment change is logged only when another cell is selected. D4 gets
            // two entries, number format first, and the final selection of A1 flushes them.
            session.Run("select B2", "format B2 0%", "select C3", "align C3 center", "select D4", "format D4 0.0", "align D4 top", "select A1");
            // E5 is formatted while it is not selected and then left as part of E5:F5; the
            // expected log has no entry for it.
            session.Run("format E5 0%", "select E5:F5", "select A2");
            // The format still reached E5, while F5 keeps General.
            Assert.Equal(new object[] { "0%", "General" }, new[] { "E5", "F5" }.Select(a => ((Microsoft.Office.Interop.Excel.Worksheet)session.Host.App.ActiveSheet).get_Range(a).NumberFormatLocal));

            Assert.Equal(new[]
            {
                "|AlignmentChanged|$B$2|Percent (%) Style|General (default) Style",
                "|AlignmentChanged|$C$3|Center Align|Left Align",
                "|AlignmentChanged|$D$4|Decimal increased|General (default) Style",
                "|AlignmentChanged|$D$4|Top Align|Bottom Align",
            }, session.Log());
        }

        [Fact]
        public void AnnotationLabelsTheEntriesThatFollowIt()
        {
            Session session = Session.Recording();

            // Text typed into the annotation box is logged as an Annotation entry and fills the
            // Task column of the entries that follow.
            Assert.Contains("annotationBox: enabled, text \"Task A\"", session.Run("type annotationBox Task A", "ribbon"));
            session.Run("enter B2 1", "enter B3 2");
            // Stopping clears and disables the box.
            Assert.Contains("annotationBox: disabled, text \"\"", session.Run("click stopButton", "ribbon"));

            Assert.Equal(new[] { "Task A|Annotation|N/A|N/A|N/A", "Task A|CellChange|$B$2|1|", "Task A|CellChange|$B$3|2|" }, session.Log());
            // The log sheet reports rows 4 and 5, the entries under the annotation in row 3,
            // grouped at level 1.
            Assert.Contains("grouped rows 4-5 level 1", session.Sheet().Keys);
        }

        [Fact]
        public void UpdateHeadingOffersTheStoredRowAndReplacesIt()
        {
            Session session = new Session();
            session.Run("enter B1 Price", "enter B2 Cost");
            // The first answer sets heading row 1; update heading reopens the prompt showing [1]
            // and takes 2.
            session.Answer("1", "2").Run("click recordButton", "click updateHeadingButton", "enter B3 5");

            Assert.Equal(Prompt + " [1]", session.Dialogs.Last());
            session.Run("click stopButton", "click showLogButton");
            // Column B of the first entry holds the row 2 heading of the edited column, not row
            // 1's.
            Assert.Equal("Cost", session.Sheet()["B3"]);
        }

        [Fact]
        public void NothingIsLoggedAfterStop()
        {
            Session session = Session.Recording();

            // Show log stays disabled while recording and is enabled after stop; the edit after
            // stop is not logged.
            Assert.Contains("showLogButton: disabled", session.Run("enter B2 1", "ribbon"));
            Assert.Contains("showLogButton: enabled", session.Run("click stopButton", "enter B3 2", "ribbon"));
            Assert.Equal(new[] { "|CellChange|$B$2|1|" }, session.Log());
        }

        [Fact]
        public void SwitchingSheetOrWorkbookAsksForItsHeadingOnce()
        {
            Session session = Session.Recording();
            // Sheet2 and Book2 are new contexts and take the two answers, while returning to
            // Sheet1 asks nothing; with Recording's prompt that makes three.
            session.Answer("1", "1").Run("sheet Sheet2", "enter A1 x", "sheet Sheet1", "enter A1 y", "workbook Book2", "enter A2 z");

            Assert.Equal(3, session.Dialogs.Count(d => d.StartsWith(Prompt)));
            session.Run("click stopButton", "click showLogButton");
            var log = session.Sheet();
            // Log columns D and C hold each entry's sheet and workbook names.
            Assert.Equal(new[] { "Sheet2", "Sheet1", "Sheet1" }, new[] { log["D3"], log["D4"], log["D5"] });
            Assert.Equal(new[] { "Book1", "Book1", "Book2" }, new[] { log["C3"], log["C4"], log["C5"] });
        }

        [Fact]
        public void ClosingWithUnviewedEntriesOffersTheLog()
        {
            Session session = Session.Recording();
            session.Run("enter B2 1");

            // Closing with unviewed entries warns; answering Yes cancels the close, adds a History
            // Log1 sheet and stops recording.
            Assert.Contains("close cancelled", session.Answer("Yes").Run("close"));
            Assert.StartsWith("ChangeTrac: WARNING: There is unsaved/unviewed HistoryLog data", session.Dialogs.Last());
            Assert.Contains("History Log1|", session.Run("sheets"));
            Assert.Contains("recordButton: enabled", session.Run("ribbon"));

            session.Run("click recordButton", "enter B3 2");
            // Answering No closes the workbook even though new entries were never viewed.
            Assert.Contains("closed Book1", session.Answer("No").Run("close"));
        }
    }
}
