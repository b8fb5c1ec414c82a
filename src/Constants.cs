using System;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using System.Drawing;

namespace ExcelAddIn_Visio
{
    /// <summary>
    /// One recorded change that becomes one row of the history log. The worksheet is kept as a live
    /// Interop object, while the workbook is kept only as its name.
    /// </summary>
    class ChangeEntry
    {
        private string changeEvent = null;
        private string workbook = null;
        private Excel.Worksheet worksheet = null;
        private string resource = null;
        /// <summary>
        /// DateTime is a value type, so an entry that is never given a time reads
        /// DateTime.MinValue, not null.
        /// </summary>
        private DateTime timeStamp;
        private string currentValue = null;
        private string oldValue = null;
        private string userName = null;

        /// <summary>
        /// Neither constructor sets the user name. It stays null until setUserName is called, so a
        /// writer must set it before filling the User column.
        /// </summary>
        public ChangeEntry(string evt, string wkbk, Excel.Worksheet wksht, string res, DateTime curTime, string curVal,
                            string oldVal)
        {
            this.changeEvent = evt;
            this.workbook = wkbk;
            this.worksheet = wksht;
            this.resource = res;
            this.timeStamp = curTime;
            this.currentValue = curVal;
            this.oldValue = oldVal;
        }


        /// <summary>
        /// This overload is for events with no cell values, such as row or column inserts and
        /// deletes. The current and old values stay null.
        /// </summary>
        public ChangeEntry(string evt, string wkbk, Excel.Worksheet wksht, string res, DateTime curTime)
        {
            this.changeEvent = evt;
            this.workbook = wkbk;
            this.worksheet = wksht;
            this.resource = res;
            this.timeStamp = curTime;
        }

        public string getEvent()
        {
            return changeEvent;
        }

        public string getWorkbook()
        {
            return workbook;
        }

        public Excel.Worksheet getWorksheet()
        {
            return worksheet;
        }

        public string getResource()
        {
            return resource;
        }

        public DateTime getTimeStamp()
        {
            return timeStamp;
        }

        public string getCurrentValue()
        {
            return currentValue;
        }

        public string getOldValue()
        {
            return oldValue;
        }

        public string getUserName()
        {
            return userName;
        }

        public void setEvent(string evt)
        {
            this.changeEvent = evt;
        }

        public void setWorkbook(string wkbk)
        {
            this.workbook = wkbk;
        }

        public void setWorksheet(Excel.Worksheet wksht)
        {
            this.worksheet = wksht;
        }

        public void setResource(string res)
        {
            this.resource = res;
        }

        public void setTimeStamp(DateTime curTime)
        {
            this.timeStamp = curTime;
        }

        public void setCurrentValue(string curVal)
        {
            this.currentValue = curVal;
        }

        public void setOldValue(string oldVal)
        {
            this.oldValue = oldVal;
        }

        public void setUserName(string uName)
        {
            this.userName = uName;
        }
    }

    /// <summary>
    /// Links an affected row, stored as text, to the row number of the formula that touches it.
    /// </summary>
    class AffectedArea
    {
        private string affectedRow = null;
        private int formulaRow;

        public AffectedArea(string affRow, int formRow)
        {
            this.affectedRow = affRow;
            this.formulaRow = formRow;
        }

        public string getAffectedRow()
        {
            return affectedRow;
        }

        public int getFormulaRow()
        {
            return formulaRow;
        }

        public void setAffectedRow(string affRow)
        {
            this.affectedRow = affRow;
        }

        public void setFormulaRow(int formRow)
        {
            this.formulaRow = formRow;
        }
    }

    /// <summary>
    /// Only constants live here. The event names in the first group are the strings written to the
    /// Type of Change column.
    /// </summary>
    class Constants
    {
        /******************** BEGIN GLOBAL CONSTANTS ********************/
        /*
         * Type of Change (events):
         * "A column was inserted into the worksheet"
         * "A column was deleted from the worksheet"
         * "A row was inserted into the worksheet"
         * "A row was deleted from the worksheet"
         * "cell changes" - when a user changes a cell
         * etc...
         */
        public const string COL_INSERT = "SheetColumnInsert";
        public const string COL_DELETE = "SheetColumnDelete";
        public const string ROW_INSERT = "SheetRowInsert";
        public const string ROW_DELETE = "SheetRowDelete";
        public const string CELL_CHANGE = "CellChange";
        public const string ANNOTATION = "Annotation";
        public const string ALIGNMENT_CHANGE = "AlignmentChanged";
        public const string NUM_FORMAT_CHANGE = "NumberFormatChanged";

        /*
        * HistoryLog constant variables/attributes.
        * Starts with HISTORY_COL_LETTER refers to the corresponding column (given index) in which the attribute will be
        * inserted into.
        * HISTORY_COL_DESC refer to the corresponding column NAME/DESCRIPTION in the table.
        */
        public const string HISTORY_COL_LETTER_TASK = "A";
        /// <summary>
        /// Each letter pairs with the HISTORY_COL_DESC constant of the same suffix, so column A
        /// heads "Task", B heads "Field", and so on through L.
        /// </summary>
        public const string HISTORY_COL_LETTER_FIELD = "B";
        public const string HISTORY_COL_LETTER_WORKBOOK = "C";
        public const string HISTORY_COL_LETTER_WORKSHEET = "D";
        public const string HISTORY_COL_LETTER_LOCATION = "E";
        public const string HISTORY_COL_LETTER_TYPECHANGE = "F";
        public const string HISTORY_COL_LETTER_TIMESTAMP = "G";
        public const string HISTORY_COL_LETTER_USER = "H";
        public const string HISTORY_COL_LETTER_NEWVALUE = "I";
        public const string HISTORY_COL_LETTER_OLDVALUE = "J";
        public const string HISTORY_COL_LETTER_VER1 = "K";
        public const string HISTORY_COL_LETTER_VER2 = "L";

        public const string HISTORY_COL_DESC_TASK = "Task";
        public const string HISTORY_COL_DESC_FIELD = "Field";
        public const string HISTORY_COL_DESC_WORKBOOK = "Filename";
        public const string HISTORY_COL_DESC_WORKSHEET = "Worksheet";
        public const string HISTORY_COL_DESC_LOCATION = "Location";
        public const string HISTORY_COL_DESC_TYPECHANGE = "Type of Change";
        public const string HISTORY_COL_DESC_TIMESTAMP = "Timestamp";
        public const string HISTORY_COL_DESC_USER = "User";
        public const string HISTORY_COL_DESC_NEWVALUE = "New Value";
        public const string HISTORY_COL_DESC_OLDVALUE = "Old Value";
        public const string HISTORY_COL_DESC_VER1 = "Version 1 (Y/N)";
        public const string HISTORY_COL_DESC_VER2 = "Version 2 (Y/N)";

        /// <summary>
        /// The heading row sits directly above the first data row, so HISTORY_START_ROW must stay
        /// HISTORY_HEADING_ROW + 1 for entries to begin right under the headings.
        /// </summary>
        public const long HISTORY_HEADING_ROW = 2;
        public const long HISTORY_START_ROW = 3;
        /// <summary>
        /// HISTORY_COL_TOCHECK is 5, the index of column E (HISTORY_COL_LETTER_LOCATION), so a
        /// check on this column reads the Location cell. Moving the letters without updating these
        /// indexes makes them disagree.
        /// </summary>
        public const long HISTORY_COL_TOCHECK = 5; //Column position between E (5th) column & F
        /// <summary>
        /// Column 7 is G, matching HISTORY_COL_LETTER_TIMESTAMP, and column 8 below is H, matching
        /// HISTORY_COL_LETTER_USER. Change a letter and its index together.
        /// </summary>
        public const long HISTORY_COL_TIMESTAMP = 7;
        public const long HISTORY_COL_USER = 8;

        /* MS Excel Value Only Constant Variables */
        public const int LEFT_ALIGN = -4131;
        public const int RIGHT_ALIGN = -4152;
        public const int CENTER_ALIGN = -4108;
        public const int TOP_ALIGN = -4160;
        public const int MIDDLE_ALIGN = -4108;
        public const int BOTTOM_ALIGN = -4107;

        public const string HISTORY_LOG = "History Log";
        public const string MASTER_HISTORY_LOG = "Master History";
        /// <summary>
        /// These are static fields, not const, because Color is a struct and can't be a
        /// compile-time constant. Any code can reassign them, which changes the colour for every
        /// later use.
        /// </summary>
        public static System.Drawing.Color HISTORY_COLOR = System.Drawing.Color.Yellow;
        public static System.Drawing.Color MASTER_HISTORY_COLOR = System.Drawing.Color.Gold;

        /* A delimiter defined to separate the concatenated workbook name and worksheet. */
        public const string HISTORY_DELIMITER = "|";

        public const string CHART_VIZ_SUFFIX = "Viz";

        /// <summary>
        /// "!" is the character Excel puts between a sheet and a cell in a reference, as in
        /// Sheet1!A1.
        /// </summary>
        public const string FILENAME_DELIMITER = "!";
        /*
        * Delimiter constants for cell ranges
        * These will only be used when running  the CellChange change type.
        * In the case of range change event, the Range address, beginning and end,
        * will replace the cell address
        */
        public const string RANGE_DELIMITER = ":";

        //Color index constant starting pt.
        public const int COLOR_INDEX_START = 34;

        /* Used by the StateDistribution class */
        public const string DIST_FULL = "100%";
        public const string DIST_HALF = "50%";
        public const string DIST_FOURTH = "25%";

        //Used by StateCrawler
        public const string SOURCE = "source";
        /// <summary>
        /// A source string splits on '&gt;' between distribution steps and on '|' within a step.
        /// SOURCE_DELIMITER equals HISTORY_DELIMITER, so text holding both kinds of value can't
        /// tell them apart by this character.
        /// </summary>
        public const char SOURCE_DIST_DELIMITER = '>';
        public const char SOURCE_DELIMITER = '|';
        public const string UNSPECIFIED_SOURCE = "unspecified";

        public const string unsavedDataWarning = "WARNING: There is unsaved/unviewed HistoryLog data, would you "
            + "like to view the log before exiting? (Any unsaved changes associated with this workbook will "
            + "be lost)";

        //Used to identify a Distribution Engine is throwing an error
        public const string DE_ErrorTag = "[DE] ";
        //Used to identify a Re-Link Engine is throwing an error
        public const string RE_ErrorTag = "[RE] ";
        //Used to identify a Validation Engine is throwing an error
        public const string VE_ErrorTag = "[VE] ";
        //Used to identify a History Log function is throwing an error
        public const string HL_ErrorTag = "[HL] ";

    }
}
