// Stand-in for Excel's object model (Microsoft.Office.Interop.Excel): workbooks, sheets and cells held in
// memory, with only the members the add-in calls, in the shapes of Excel's interop (indexed properties,
// get_X methods with optional arguments, dynamic results). No Excel runs here; Host.cs plays its part.
// There is no calculation engine: a formula is kept and read back as its text. Charts and pivot tables
// are records of what was asked for; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlReferenceStyle { xlA1 = 1, xlR1C1 = -4150 }
    public enum XlRangeValueDataType { xlRangeValueDefault = 10 }
    public enum XlInsertShiftDirection { xlShiftDown = -4121, xlShiftToRight = -4161 }
    public enum XlDeleteShiftDirection { xlShiftToLeft = -4159, xlShiftUp = -4162 }
    public enum XlPasteType { xlPasteAll = -4104, xlPasteValuesAndNumberFormats = 12 }
    public enum XlPasteSpecialOperation { xlPasteSpecialOperationNone = -4142 }
    public enum XlChartType { xlBarStacked = 58, xlPieExploded = 69 }
    public enum XlDataLabelsType { xlDataLabelsShowValue = 2 }
    public enum XlAxisType { xlCategory = 1 }
    public enum XlAxisGroup { xlPrimary = 1 }
    public enum XlPivotTableSourceType { xlDatabase = 1 }
    public enum XlPivotTableVersionList { xlPivotTableVersion12 = 3 }
    public enum XlConsolidationFunction { xlCount = -4112 }
    public enum XlPivotFieldOrientation { xlHidden = 0, xlRowField = 1, xlDataField = 4 }

    public delegate void AppEvents_WorkbookActivateEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookBeforeCloseEventHandler(Workbook Wb, ref bool Cancel);
    public delegate void AppEvents_SheetSelectionChangeEventHandler(object Sh, Range Target);
    public delegate void AppEvents_SheetActivateEventHandler(object Sh);
    public delegate void AppEvents_SheetChangeEventHandler(object Sh, Range Target);

    public class Application
    {
        internal Clip Clipboard;

        public Application()
        {
            Workbooks = new Workbooks(this);
        }

        public Workbooks Workbooks { get; }
        public Workbook ActiveWorkbook { get; internal set; }
        public dynamic ActiveSheet => ActiveWorkbook?.ActiveSheet;
        public Window ActiveWindow => new Window(this);
        public Sheets Sheets => ActiveWorkbook.Sheets;
        public string StatusBar { get; set; } = "";

        public Range get_Range(object Cell1, object Cell2 = null)
        {
            Worksheet sheet = Cell1 is Range r ? r.Worksheet : (Worksheet)ActiveSheet;
            return sheet.get_Range(Cell1, Cell2);
        }

        /// <summary>The cells both ranges hold; null when they share none.</summary>
        public Range Intersect(Range Arg1, Range Arg2)
        {
            // Ranges on different sheets give null here; Excel raises a run-time error when asked
            // to intersect ranges from different sheets.
            int r1 = Math.Max(Arg1.r1, Arg2.r1), c1 = Math.Max(Arg1.c1, Arg2.c1), r2 = Math.Min(Arg1.r2, Arg2.r2), c2 = Math.Min(Arg1.c2, Arg2.c2);
            return Arg1.sheet != Arg2.sheet || r1 > r2 || c1 > c2 ? null : new Range(Arg1.sheet, r1, c1, r2, c2);
        }

        public event AppEvents_WorkbookActivateEventHandler WorkbookActivate;
        public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;
        public event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;
        public event AppEvents_SheetActivateEventHandler SheetActivate;
        public event AppEvents_SheetChangeEventHandler SheetChange;

        internal void OnWorkbookActivate(Workbook wb) => WorkbookActivate?.Invoke(wb);
        internal void OnWorkbookBeforeClose(Workbook wb, ref bool cancel) => WorkbookBeforeClose?.Invoke(wb, ref cancel);
        internal void OnSheetSelectionChange(Worksheet sh, Range target) => SheetSelectionChange?.Invoke(sh, target);
        internal void OnSheetActivate(Worksheet sh) => SheetActivate?.Invoke(sh);
        internal void OnSheetChange(Worksheet sh, Range target) => SheetChange?.Invoke(sh, target);
    }

    public class Window
    {
        private readonly Application app;
        internal Window(Application app) { this.app = app; }
        public Range RangeSelection => ((Worksheet)app.ActiveSheet).Selection;
    }

    public class Workbooks : IEnumerable
    {
        internal readonly List<Workbook> list = new List<Workbook>();
        private readonly Application app;
        internal Workbooks(Application app) { this.app = app; }

        public int Count => list.Count;

        internal Workbook Add(string name)
        {
            Workbook book = new Workbook(app, name);
            list.Add(book);
            return book;
        }

        public IEnumerator GetEnumerator() => list.ToList().GetEnumerator();
    }

    public class Workbook
    {
        internal Workbook(Application app, string name)
        {
            Application = app;
            Name = name;
            Sheets = new Sheets(this);
            // Every new workbook gets three sheets here; in Excel the count comes from the user's
            // option for sheets in a new workbook.
            for (int i = 1; i <= 3; i++)
                Sheets.Append("Sheet" + i);
            ActiveSheet = Sheets.list[0];
        }

        public Application Application { get; }
        public string Name { get; }
        public Sheets Sheets { get; }
        public Sheets Worksheets => Sheets;
        public dynamic ActiveSheet { get; internal set; }
        public PivotCaches PivotCaches() => new PivotCaches(this);
    }

    public class Sheets : IEnumerable
    {
        internal readonly List<Worksheet> list = new List<Worksheet>();
        private readonly Workbook book;
        internal Sheets(Workbook book) { this.book = book; }

        public int Count => list.Count;

        /// <summary>By 1-based position or by name; null for a name that is not there.</summary>
        public object this[object Index] => Index is string name ? list.Find(s => s.Name == name) : list[Convert.ToInt32(Index) - 1];

        /// <summary>A new sheet, before Before (else after After, else last), made the active one.</summary>
        public object Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            // Count and Type are ignored, so one worksheet is added, whereas Excel adds Count
            // sheets of the given type.
            int n = 1;
            while (list.Exists(s => s.Name == "Sheet" + n))
                n++;
            Worksheet sheet = new Worksheet(book, "Sheet" + n);
            int at = Before is Worksheet b ? list.IndexOf(b) : After is Worksheet a ? list.IndexOf(a) + 1 : list.Count;
            list.Insert(at, sheet);
            book.ActiveSheet = sheet;
            return sheet;
        }

        internal Worksheet Append(string name)
        {
            Worksheet sheet = new Worksheet(book, name);
            list.Add(sheet);
            return sheet;
        }

        public IEnumerator GetEnumerator() => list.ToList().GetEnumerator();
    }

    public interface _Worksheet
    {
        string Name { get; set; }
    }

    public class Worksheet : _Worksheet
    {
        public const int MaxRows = 1048576, MaxCols = 16384;
        internal readonly Workbook book;
        internal Dictionary<(int, int), Cell> cells = new Dictionary<(int, int), Cell>();
        internal readonly SortedDictionary<int, int> outline = new SortedDictionary<int, int>();
        internal readonly List<Chart> charts = new List<Chart>();
        internal readonly List<PivotTable> pivots = new List<PivotTable>();
        internal Range Selection;

        internal Worksheet(Workbook book, string name)
        {
            this.book = book;
            Name = name;
            Range = new RangeIndexer(this);
            Selection = new Range(this, 1, 1, 1, 1);
        }

        /// <summary>
        /// Any name is accepted here; Excel refuses a name that another sheet in the workbook
        /// already has, or one holding characters such as : or /.
        /// </summary>
        public string Name { get; set; }
        public dynamic Parent => book;
        public Tab Tab { get; } = new Tab();
        public RangeIndexer Range { get; }
        public Range Cells => new Range(this, 1, 1, MaxRows, MaxCols);

        /// <summary>The smallest rectangle holding every non-empty cell; $A$1 on an empty sheet.</summary>
        public Range UsedRange
        {
            get
            {
                // Only cells with text count here; Excel's UsedRange also takes in cells that hold
                // only formatting, such as a fill.
                var used = cells.Where(kv => kv.Value.Text != "").Select(kv => kv.Key).ToList();
                if (used.Count == 0)
                    return new Range(this, 1, 1, 1, 1);
                return new Range(this, used.Min(k => k.Item1), used.Min(k => k.Item2), used.Max(k => k.Item1), used.Max(k => k.Item2));
            }
        }

        /// <summary>Cell1 alone, or the rectangle spanning Cell1 and Cell2; each an address or a Range.</summary>
        public Range get_Range(object Cell1, object Cell2 = null)
        {
            int[] a = Corners(Cell1);
            if (Cell2 == null || Cell2 is System.Reflection.Missing)
                return new Range(this, a[0], a[1], a[2], a[3]);
            int[] b = Corners(Cell2);
            return new Range(this, Math.Min(a[0], b[0]), Math.Min(a[1], b[1]), Math.Max(a[2], b[2]), Math.Max(a[3], b[3]));
        }

        /// <summary>
        /// Index is ignored and the whole collection comes back, whereas Excel gives the single
        /// ChartObject for an index.
        /// </summary>
        public object ChartObjects(object Index = null) => new ChartObjects(this);
        /// <summary>
        /// Index is ignored here as well; Excel gives one PivotTable for an index.
        /// </summary>
        public object PivotTables(object Index = null) => new PivotTables(pivots);

        internal Cell Peek(int row, int col) => cells.TryGetValue((row, col), out Cell c) ? c : Cell.Blank;

        internal Cell At(int row, int col)
        {
            if (!cells.TryGetValue((row, col), out Cell c))
                cells[(row, col)] = c = new Cell();
            return c;
        }

        /// <summary>
        /// Moves the cells whose row (or column) is at or past start, and whose column (or row) lies in
        /// lo..hi, by count; with a negative count the cells in the vacated band are dropped first.
        /// </summary>
        internal void Shift(bool rows, int start, int count, int lo, int hi)
        {
            // Only cells move; outline levels keep their row numbers, whereas Excel moves row
            // grouping with the rows.
            var moved = new Dictionary<(int, int), Cell>();
            foreach (var kv in cells)
            {
                int along = rows ? kv.Key.Item1 : kv.Key.Item2, across = rows ? kv.Key.Item2 : kv.Key.Item1;
                if (across < lo || across > hi || along < start)
                {
                    moved[kv.Key] = kv.Value;
                    continue;
                }
                if (count < 0 && along < start - count)
                    continue;
                along += count;
                // A cell pushed past the last row or column is dropped silently; Excel refuses
                // such an insert and leaves the sheet as it was.
                if (along <= (rows ? MaxRows : MaxCols))
                    moved[rows ? (along, across) : (across, along)] = kv.Value;
            }
            cells = moved;
        }

        /// <summary>
        /// "A1", "$B$2:C4", "3:3", "$C:$C" as {row1, col1, row2, col2}; a Range gives its own corners.
        /// Anything else, such as "A" or "A ", is not a reference and throws, as in Excel.
        /// </summary>
        internal static int[] Corners(object cell)
        {
            if (cell is Range r)
                return new[] { r.r1, r.c1, r.r2, r.c2 };
            // Sheet-qualified addresses, defined names and comma-separated unions are refused
            // here, though Excel's Range takes them.
            Match m = Regex.Match(((string)cell).ToUpperInvariant(), @"^\$?([A-Z]{1,3})\$?([0-9]+)(?::\$?([A-Z]{1,3})\$?([0-9]+))?$|^\$?([0-9]+):\$?([0-9]+)$|^\$?([A-Z]{1,3}):\$?([A-Z]{1,3})$");
            if (!m.Success)
                throw new ArgumentException("Not a cell reference: " + cell);
            Func<int, int> row = g => int.Parse(m.Groups[g].Value);
            Func<int, int> col = g => m.Groups[g].Value.Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1);
            if (m.Groups[1].Success)
                return m.Groups[3].Success ? Box(row(2), col(1), row(4), col(3)) : Box(row(2), col(1), row(2), col(1));
            return m.Groups[5].Success ? Box(row(5), 1, row(6), MaxCols) : Box(1, col(7), MaxRows, col(8));
        }

        private static int[] Box(int rowA, int colA, int rowB, int colB) => new[] { Math.Min(rowA, rowB), Math.Min(colA, colB), Math.Max(rowA, rowB), Math.Max(colA, colB) };

        internal static string ColumnName(int col)
        {
            string s = "";
            for (; col > 0; col = (col - 1) / 26)
                s = (char)('A' + (col - 1) % 26) + s;
            return s;
        }
    }

    public class RangeIndexer
    {
        private readonly Worksheet sheet;
        internal RangeIndexer(Worksheet sheet) { this.sheet = sheet; }
        public Range this[object Cell1, object Cell2 = null] => sheet.get_Range(Cell1, Cell2);
    }

    public class Tab
    {
        public object Color { get; set; }
    }

    internal class Cell
    {
        internal static readonly Cell Blank = new Cell();
        public string Text = "";
        public object Fill;
        public object Format = "General";
        public object HAlign = 1, VAlign = -4107;
        public Comment Comment;

        public Cell Copy() => (Cell)MemberwiseClone();

        /// <summary>What Formula reads: the text as typed, without a leading apostrophe.</summary>
        public string Formula => Text.StartsWith("'") ? Text.Substring(1) : Text;

        /// <summary>What Value reads: a number as double, a date or time as DateTime, other text as string.</summary>
        public object Value
        {
            get
            {
                if (Text == "")
                    return null;
                if (Text.StartsWith("'") || Text.StartsWith("="))
                    return Formula;
                if (double.TryParse(Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                    return d;
                if (Regex.IsMatch(Text, "^[0-9/:. -]+( ?[AP]M)?$") && DateTime.TryParse(Text, out DateTime t))
                    return t;
                return Text;
            }
        }
    }

    /// <summary>Clipboard contents: a copy of the cells as they were when copied.</summary>
    internal class Clip
    {
        public Range Source;
        public Cell[,] Cells;
        public bool Cut;
    }

    public class Range : IEnumerable
    {
        internal readonly Worksheet sheet;
        internal readonly int r1, c1, r2, c2;
        private readonly int view; // 0 cells, 1 rows, 2 columns: what Count counts

        internal Range(Worksheet sheet, int r1, int c1, int r2, int c2, int view = 0)
        {
            this.sheet = sheet;
            this.r1 = r1; this.c1 = c1; this.r2 = r2; this.c2 = c2;
            this.view = view;
        }

        public Worksheet Worksheet => sheet;
        public dynamic Parent => sheet;
        public int Row => r1;
        public int Column => c1;
        /// <summary>An int, as in Excel: more cells than an int holds (the whole sheet) overflow; CountLarge has them all.</summary>
        public int Count => checked((int)CountLarge);
        public dynamic CountLarge => view == 1 ? r2 - r1 + 1 : view == 2 ? c2 - c1 + 1 : (long)(r2 - r1 + 1) * (c2 - c1 + 1);
        public Range Rows => new Range(sheet, r1, c1, r2, c2, 1);
        public Range Columns => new Range(sheet, r1, c1, r2, c2, 2);
        public Range Cells => new Range(sheet, r1, c1, r2, c2);
        public Range EntireRow => new Range(sheet, r1, 1, r2, Worksheet.MaxCols);
        public Range EntireColumn => new Range(sheet, 1, c1, Worksheet.MaxRows, c2);
        internal bool IsEntireRows => c1 == 1 && c2 == Worksheet.MaxCols;
        internal bool IsEntireColumns => r1 == 1 && r2 == Worksheet.MaxRows;

        /// <summary>The cell at 1-based RowIndex, ColumnIndex counted from this range's top-left cell.</summary>
        public Range this[object RowIndex, object ColumnIndex]
        {
            get
            {
                int row = r1 + Convert.ToInt32(RowIndex) - 1, col = c1 + Convert.ToInt32(ColumnIndex) - 1;
                return new Range(sheet, row, col, row, col);
            }
        }

        public Range get_Resize(object RowSize = null, object ColumnSize = null)
        {
            int rows = RowSize is IConvertible ? Convert.ToInt32(RowSize) : r2 - r1 + 1;
            int cols = ColumnSize is IConvertible ? Convert.ToInt32(ColumnSize) : c2 - c1 + 1;
            return new Range(sheet, r1, c1, r1 + rows - 1, c1 + cols - 1);
        }

        public AddressIndexer Address => new AddressIndexer(this);

        /// <summary>$A$1, $A$1:$C$5, $3:$3 or $C:$C; each "$" left out where its absolute flag is false.</summary>
        public string get_Address(object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null)
        {
            // ReferenceStyle, External and RelativeTo are ignored: the result is always A1 style
            // with no sheet name, whereas Excel gives R1C1 for xlR1C1 and a book and sheet prefix
            // for External true.
            string ra = false.Equals(RowAbsolute) ? "" : "$", ca = false.Equals(ColumnAbsolute) ? "" : "$";
            if (IsEntireRows)
                return ra + r1 + ":" + ra + r2;
            if (IsEntireColumns)
                return ca + Worksheet.ColumnName(c1) + ":" + ca + Worksheet.ColumnName(c2);
            string first = ca + Worksheet.ColumnName(c1) + ra + r1;
            return r1 == r2 && c1 == c2 ? first : first + ":" + ca + Worksheet.ColumnName(c2) + ra + r2;
        }

        public dynamic Value => new CellValue(get_Value());
        /// <summary>
        /// Value2 reads the same as Value here, dates included; Excel's Value2 gives a date as a
        /// double serial number.
        /// </summary>
        public object Value2 => get_Value();
        public dynamic get_Value(object RangeValueDataType = null) => Map(c => c.Value);

        public dynamic Formula
        {
            get { return Map(c => c.Formula); }
            set
            {
                // Clearing touches only the cells that hold something, so a whole sheet clears at once.
                if ("".Equals(value))
                    foreach (Cell cell in Held())
                        cell.Text = "";
                else
                    Put((object)value, (c, v) => c.Text = Convert.ToString(v, CultureInfo.InvariantCulture) ?? "");
            }
        }

        /// <summary>The format all the cells share; null when they differ, as in Excel.</summary>
        public object NumberFormatLocal
        {
            get
            {
                List<Cell> held = Held();
                List<object> formats = held.Select(c => c.Format).Distinct().ToList();
                if (held.Count < (long)CountLarge && !formats.Contains("General"))
                    formats.Add("General");
                return formats.Count == 1 ? formats[0] : null;
            }
            set { Put(value, (c, v) => c.Format = v); }
        }

        /// <summary>
        /// Both alignment getters read only the top-left cell; Excel gives null when the cells'
        /// alignments differ.
        /// </summary>
        public object HorizontalAlignment
        {
            get { return Top.HAlign; }
            set { Put(value, (c, v) => c.HAlign = v); }
        }

        public object VerticalAlignment
        {
            get { return Top.VAlign; }
            set { Put(value, (c, v) => c.VAlign = v); }
        }

        /// <summary>Formatting as shown; with no conditional formats that is the cells' own.</summary>
        public Range DisplayFormat => this;
        public Interior Interior => new Interior(this);
        public Comment Comment => Top.Comment;

        public Comment AddComment(object Text = null)
        {
            Cell cell = sheet.At(r1, c1);
            if (cell.Comment != null)
                throw new InvalidOperationException("The cell already has a comment.");
            return cell.Comment = new Comment(cell, Convert.ToString(Text));
        }

        /// <summary>Needs a formula parser and calculation engine, which this stand-in does not have.</summary>
        public Range Precedents => throw new NotSupportedException("No calculation engine: precedents are not known.");

        public object Insert(object Shift = null, object CopyOrigin = null)
        {
            // With Shift omitted, cells move down unless whole columns are chosen; Excel instead
            // decides the direction from the range's shape.
            if (IsEntireColumns || XlInsertShiftDirection.xlShiftToRight.Equals(Shift))
                sheet.Shift(false, c1, c2 - c1 + 1, r1, r2);
            else
                sheet.Shift(true, r1, r2 - r1 + 1, c1, c2);
            return true;
        }

        public object Delete(object Shift = null)
        {
            // Likewise cells move up unless whole columns are chosen or xlShiftToLeft is given,
            // where Excel decides from the range's shape.
            if (IsEntireColumns || XlDeleteShiftDirection.xlShiftToLeft.Equals(Shift))
                sheet.Shift(false, c1, -(c2 - c1 + 1), r1, r2);
            else
                sheet.Shift(true, r1, -(r2 - r1 + 1), c1, c2);
            return true;
        }

        public object Copy(object Destination = null)
        {
            // Destination is ignored: the cells always go to the clipboard, whereas Excel copies
            // straight to Destination when it is given and leaves the clipboard alone.
            Cell[,] copy = new Cell[r2 - r1 + 1, c2 - c1 + 1];
            for (int r = r1; r <= r2; r++)
                for (int c = c1; c <= c2; c++)
                    copy[r - r1, c - c1] = sheet.Peek(r, c).Copy();
            sheet.book.Application.Clipboard = new Clip { Source = this, Cells = copy };
            return true;
        }

        /// <summary>Writes the clipboard from this range's top-left cell: all of it, or values and number formats.</summary>
        public object PasteSpecial(XlPasteType Paste = XlPasteType.xlPasteAll, XlPasteSpecialOperation Operation = XlPasteSpecialOperation.xlPasteSpecialOperationNone, object SkipBlanks = null, object Transpose = null)
        {
            Clip clip = sheet.book.Application.Clipboard;
            if (clip == null)
                throw new InvalidOperationException("Nothing to paste.");
            // Operation, SkipBlanks and Transpose are ignored, whereas Excel applies them.
            for (int r = 0; r < clip.Cells.GetLength(0); r++)
                for (int c = 0; c < clip.Cells.GetLength(1); c++)
                {
                    Cell from = clip.Cells[r, c];
                    if (Paste == XlPasteType.xlPasteAll)
                        sheet.cells[(r1 + r, c1 + c)] = from.Copy();
                    else
                    {
                        Cell to = sheet.At(r1 + r, c1 + c);
                        to.Text = from.Text;
                        to.Format = from.Format;
                    }
                }
            return true;
        }

        /// <summary>Rows.Group: one outline level more for each row of the range.</summary>
        public object Group(object Start = null, object End = null, object By = null, object Periods = null)
        {
            // Levels grow without limit here; Excel stops at eight outline levels and raises an
            // error past them.
            for (int r = r1; r <= r2; r++)
                sheet.outline[r] = (sheet.outline.TryGetValue(r, out int level) ? level : 0) + 1;
            return true;
        }

        /// <summary>The cells, row by row.</summary>
        public IEnumerator GetEnumerator()
        {
            // The Rows and Columns views are ignored: cells are yielded one by one, whereas Excel
            // yields whole rows for Range.Rows and whole columns for Range.Columns.
            for (int r = r1; r <= r2; r++)
                for (int c = c1; c <= c2; c++)
                    yield return new Range(sheet, r, c, r, c);
        }

        internal Cell Top => sheet.Peek(r1, c1);

        /// <summary>The stored cells of this range; the others are blank with the default formats.</summary>
        private List<Cell> Held() => sheet.cells.Where(kv => kv.Key.Item1 >= r1 && kv.Key.Item1 <= r2 && kv.Key.Item2 >= c1 && kv.Key.Item2 <= c2).Select(kv => kv.Value).ToList();

        /// <summary>One cell's value, or a 1-based object[,] of the cells' values.</summary>
        private object Map(Func<Cell, object> read)
        {
            if (r1 == r2 && c1 == c2)
                return read(Top);
            object[,] values = (object[,])Array.CreateInstance(typeof(object), new[] { r2 - r1 + 1, c2 - c1 + 1 }, new[] { 1, 1 });
            for (int r = r1; r <= r2; r++)
                for (int c = c1; c <= c2; c++)
                    values[r - r1 + 1, c - c1 + 1] = read(sheet.Peek(r, c));
            return values;
        }

        /// <summary>An object[,] is written cell for cell from the top-left; any other value goes into every cell.</summary>
        private void Put(object value, Action<Cell, object> write)
        {
            if (value is object[,] values)
            {
                for (int i = values.GetLowerBound(0); i <= values.GetUpperBound(0); i++)
                    for (int j = values.GetLowerBound(1); j <= values.GetUpperBound(1); j++)
                        write(sheet.At(r1 + i - values.GetLowerBound(0), c1 + j - values.GetLowerBound(1)), values[i, j]);
                return;
            }
            for (int r = r1; r <= r2; r++)
                for (int c = c1; c <= c2; c++)
                    write(sheet.At(r, c), value);
        }
    }

    public class AddressIndexer
    {
        private readonly Range range;
        internal AddressIndexer(Range range) { this.range = range; }

        public string this[object RowAbsolute, object ColumnAbsolute, object ReferenceStyle = null, object External = null, object RelativeTo = null]
            => range.get_Address(RowAbsolute, ColumnAbsolute);
    }

    /// <summary>
    /// What Range.Value gives: compared with == or != and converted it acts as the value itself, and
    /// indexed as Value[XlRangeValueDataType] it gives the value as well.
    /// </summary>
    public class CellValue : DynamicObject
    {
        private readonly object value;
        internal CellValue(object value) { this.value = value; }

        public static bool operator ==(CellValue a, object b) => Equals(a.value, b is CellValue c ? c.value : b);
        public static bool operator !=(CellValue a, object b) => !(a == b);
        public override bool Equals(object obj) => this == obj;
        public override int GetHashCode() => value == null ? 0 : value.GetHashCode();
        public override string ToString() => Convert.ToString(value);

        public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object result)
        {
            result = value;
            return true;
        }

        public override bool TryConvert(ConvertBinder binder, out object result)
        {
            result = value;
            return value == null ? !binder.Type.IsValueType : binder.Type.IsInstanceOfType(value);
        }
    }

    public class Interior
    {
        private readonly Range range;
        internal Interior(Range range) { this.range = range; }

        public object Color
        {
            // Only the top-left cell is read, and an unfilled cell gives null; Excel gives null
            // for mixed fills and 16777215 (white) for no fill.
            get { return range.Top.Fill; }
            set { foreach (Range cell in range) range.Worksheet.At(cell.Row, cell.Column).Fill = value; }
        }

        /// <summary>0 or xlNone (-4142) clears the fill.</summary>
        public object ColorIndex
        {
            get { return range.Top.Fill == null ? -4142 : range.Top.Fill; }
            set
            {
                int index = Convert.ToInt32(value);
                // The fill is kept as text naming the index, so Color and ColorIndex then read
                // that text; Excel turns an index into a color number and ColorIndex reads back an
                // int.
                Color = index == 0 || index == -4142 ? null : "ColorIndex " + index;
            }
        }
    }

    public class Comment
    {
        private readonly Cell cell;
        private string text;
        internal Comment(Cell cell, string text) { this.cell = cell; this.text = text; }

        public string Text(object Text = null, object Start = null, object Overwrite = null)
        {
            // Start and Overwrite are ignored, so given text always replaces the whole comment; in
            // Excel a Start position places it inside the existing text.
            if (Text is string t)
                text = t;
            return text;
        }

        public void Delete() => cell.Comment = null;
    }

    public class ChartObjects
    {
        private readonly Worksheet sheet;
        internal ChartObjects(Worksheet sheet) { this.sheet = sheet; }

        /// <summary>
        /// Left, Top, Width and Height are not kept; Excel places and sizes the chart with them.
        /// </summary>
        public ChartObject Add(double Left, double Top, double Width, double Height)
        {
            ChartObject chartObject = new ChartObject();
            sheet.charts.Add(chartObject.Chart);
            return chartObject;
        }
    }

    public class ChartObject
    {
        public Chart Chart { get; } = new Chart();
    }

    /// <summary>A record of the chart asked for: type, source, style, series formats, legend and axis.</summary>
    public class Chart
    {
        internal Range Source;
        internal int Layout;
        internal List<Series> series = new List<Series>();
        internal readonly Axis category = new Axis();

        public XlChartType ChartType { get; set; }
        public object ChartStyle { get; set; }
        public Legend Legend { get; } = new Legend();

        /// <summary>The first column gives the categories, each further column a series.</summary>
        public void SetSourceData(Range Source, object PlotBy = null)
        {
            this.Source = Source;
            series = Enumerable.Range(0, Math.Max(1, Source.Columns.Count - 1)).Select(i => new Series()).ToList();
        }

        public void ClearToMatchStyle()
        {
            foreach (Series s in series)
            {
                s.Format.Fill.Visible = MsoTriState.msoTrue;
                s.Labels = false;
            }
        }

        public object SeriesCollection(object Index = null) => series[Convert.ToInt32(Index) - 1];
        /// <summary>
        /// Type is ignored: every call gives the category axis, whereas Excel gives the value axis
        /// for xlValue.
        /// </summary>
        public object Axes(object Type = null, XlAxisGroup AxisGroup = XlAxisGroup.xlPrimary) => category;
        public void ApplyLayout(int Layout, object ChartType = null) { this.Layout = Layout; }

        public override string ToString()
        {
            string text = "chart " + ChartType + " source " + (Source == null ? "none" : Source.get_Address()) + " style " + (ChartStyle ?? "default");
            if (Layout != 0)
                text += " layout " + Layout;
            for (int i = 0; i < series.Count; i++)
                text += ", series " + (i + 1) + (series[i].Format.Fill.Visible == MsoTriState.msoFalse ? " hidden fill" : "") + (series[i].Labels ? " labels" : "");
            return text + (Legend.Deleted ? ", legend deleted" : "") + (category.ReversePlotOrder ? ", category axis reversed" : "");
        }
    }

    public class Series
    {
        internal bool Labels;
        public ChartFormat Format { get; } = new ChartFormat();

        public object ApplyDataLabels(XlDataLabelsType Type = XlDataLabelsType.xlDataLabelsShowValue, object LegendKey = null, object AutoText = null, object HasLeaderLines = null, object ShowSeriesName = null, object ShowCategoryName = null, object ShowValue = null, object ShowPercentage = null, object ShowBubbleSize = null, object Separator = null)
        {
            Labels = true;
            return true;
        }
    }

    public class ChartFormat
    {
        public FillFormat Fill { get; } = new FillFormat();
    }

    public class FillFormat
    {
        public MsoTriState Visible { get; set; } = MsoTriState.msoTrue;
    }

    public class Legend
    {
        internal bool Deleted;
        public object Delete() { Deleted = true; return true; }
    }

    public class Axis
    {
        public bool ReversePlotOrder { get; set; }
    }

    public class PivotCaches
    {
        private readonly Workbook book;
        internal PivotCaches(Workbook book) { this.book = book; }

        /// <summary>
        /// SourceData must be a string here; Excel also takes a Range.
        /// </summary>
        public PivotCache Create(XlPivotTableSourceType SourceType, object SourceData = null, object Version = null) => new PivotCache(book, (string)SourceData);
    }

    public class PivotCache
    {
        private readonly Workbook book;
        private readonly string source;
        internal PivotCache(Workbook book, string source) { this.book = book; this.source = source; }

        public PivotTable CreatePivotTable(object TableDestination, object TableName = null, object ReadData = null, object DefaultVersion = null)
        {
            Range destination = (Range)TableDestination;
            PivotTable table = new PivotTable(book, source, destination, (string)TableName);
            destination.Worksheet.pivots.Add(table);
            return table;
        }
    }

    /// <summary>A record of the pivot table asked for; it lays out no cells.</summary>
    public class PivotTable
    {
        private readonly string name;
        private readonly Range destination;
        private readonly List<string> header = new List<string>();
        private readonly List<PivotField> fields = new List<PivotField>();

        /// <summary>source is "Sheet!R2C1:R9C8"; its first row names the fields.</summary>
        internal PivotTable(Workbook book, string source, Range destination, string name)
        {
            SourceData = source;
            this.destination = destination;
            this.name = name;
            int bang = source.LastIndexOf('!');
            Worksheet sheet = (Worksheet)book.Sheets[source.Substring(0, bang)];
            Match m = Regex.Match(source.Substring(bang + 1), @"^R(\d+)C(\d+):R(\d+)C(\d+)$");
            if (sheet == null || !m.Success)
                throw new ArgumentException("The pivot table source is not valid: " + source);
            int row = int.Parse(m.Groups[1].Value);
            for (int c = int.Parse(m.Groups[2].Value); c <= int.Parse(m.Groups[4].Value); c++)
                header.Add(sheet.Peek(row, c).Formula);
        }

        public object SourceData { get; }

        public PivotField PivotFields(object Index = null)
        {
            string fieldName = (string)Index;
            if (!header.Contains(fieldName))
                throw new ArgumentException("Unable to get the PivotFields property of the PivotTable class: " + fieldName);
            PivotField field = fields.Find(f => f.Name == fieldName && f.Function == null);
            if (field == null)
                fields.Add(field = new PivotField(fieldName));
            return field;
        }

        public PivotField AddDataField(object Field, object Caption = null, object Function = null)
        {
            PivotField field = new PivotField(((PivotField)Field).Name) { Caption = (string)Caption, Function = Function, Orientation = XlPivotFieldOrientation.xlDataField };
            fields.Add(field);
            return field;
        }

        public override string ToString()
        {
            var rows = fields.Where(f => XlPivotFieldOrientation.xlRowField.Equals(f.Orientation)).OrderBy(f => Convert.ToInt32(f.Position)).Select(f => f.Name);
            var data = fields.Where(f => XlPivotFieldOrientation.xlDataField.Equals(f.Orientation)).Select(f => f.Caption + " (" + f.Function + " of " + f.Name + ")");
            return "pivot " + name + " at " + destination.get_Address() + " source " + SourceData + " rows " + string.Join(", ", rows) + " data " + string.Join(", ", data);
        }
    }

    public class PivotField
    {
        internal object Function;
        internal PivotField(string name) { Name = name; }

        public string Name { get; }
        public string Caption { get; set; }
        public object Orientation { get; set; } = XlPivotFieldOrientation.xlHidden;
        public object Position { get; set; }
    }

    public class PivotTables
    {
        private readonly List<PivotTable> list;
        internal PivotTables(List<PivotTable> list) { this.list = list; }

        public int Count => list.Count;
        public PivotTable Item(object Index) => list[Convert.ToInt32(Index) - 1];
    }
}
