/*
 * Tracks the formatting of the most recently passed Excel range and, on the next call, re-reads
 * that same range to report changes to its number format and alignment. checkCellChangeProperties
 * is called with each new target: it compares the stored range's current formatting with the
 * snapshot taken when that range was passed in, then snapshots the new target. rangeBefore and the
 * two DisplayProperties objects persist between calls, so the first call only takes a snapshot and
 * returns an empty list. Each comparison helper returns a ChangeEntry or null, and only non-null
 * entries are collected.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelAddIn_Visio
{
    class PropertyTracker
    {

        Excel.Application applicationObject;

        /// <summary>
        /// Range passed on the previous call; it stays null until the first call, which is what
        /// makes that call skip the comparison.
        /// </summary>
        Range rangeBefore;
        /// <summary>
        /// The previously tracked cells, re-fetched so their current formatting can be read; only
        /// used inside the comparison step.
        /// </summary>
        Range rangeAfter;

        /// <summary>
        /// The application is used both to resolve ranges and to read the active workbook and sheet
        /// recorded in each entry.
        /// </summary>
        public PropertyTracker(Excel.Application thisApp)
        {
            applicationObject = thisApp;
        }



        /// <summary>
        /// These two objects are overwritten field by field on every call rather than replaced.
        /// </summary>
        DisplayProperties beforeProperties = new DisplayProperties();
        DisplayProperties afterProperties = new DisplayProperties();

        /// <summary>
        /// HAlign and VAlign hold Excel alignment enum values cast to int; the number format is
        /// kept as the local format string.
        /// </summary>
        public class DisplayProperties
        {
            public int HAlign = 0;
            public int VAlign = 0;
            public string Location;
            public string NumberFormatLocal;
        }

        /// <summary>
        /// Returns zero, one or two entries. For example, a first call with A1 stores A1's snapshot
        /// and returns an empty list; if A1 is then centred and B2 is passed, A1 is re-read, its
        /// HAlign differs, one alignment entry is returned and B2 becomes the stored range. Any
        /// exception during the comparison is swallowed, and the list keeps whatever was added
        /// before it.
        /// </summary>
        public List<ChangeEntry> checkCellChangeProperties(Range Target)
        {

            List<ChangeEntry> allChanges = new List<ChangeEntry>();
            ChangeEntry _ChangeEntry;

            try
            {
                if (this.rangeBefore != null)
                {
                    // Passing the same range as both corners yields the same area, so the read
                    // below sees the current formatting of the cells snapshotted last time.
                    rangeAfter = applicationObject.get_Range(rangeBefore, rangeBefore);

                    // DisplayFormat gives the alignment as shown, including conditional
                    // formatting, matching how the before snapshot is taken.
                    afterProperties.HAlign = (int)rangeAfter.DisplayFormat.HorizontalAlignment;
                    afterProperties.VAlign = (int)rangeAfter.DisplayFormat.VerticalAlignment;

                    afterProperties.Location = rangeAfter.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing);

                    // A null NumberFormatLocal (cells with differing formats) is stored as the same
                    // text the comparison uses for "General", rather than compared as null; the
                    // cells keep their own formats.
                    if (rangeAfter.NumberFormatLocal == null)
                        afterProperties.NumberFormatLocal = "General (default) Style";
                    else
                        afterProperties.NumberFormatLocal = (string)rangeAfter.NumberFormatLocal;

                    // Number format is compared first, so when both changed the list holds the
                    // number-format entry before the alignment entry.
                    _ChangeEntry = CompareCellsandLogNumberFormat(this.beforeProperties, this.afterProperties);
                    if (_ChangeEntry != null)
                    { allChanges.Add(_ChangeEntry); }

                    _ChangeEntry = CompareCellsandLogAlignment(this.beforeProperties, this.afterProperties);
                    if(_ChangeEntry!=null)
                    { allChanges.Add(_ChangeEntry); }
                }
            }
            catch
            {
            }
            finally
            {
                // Running in finally advances the snapshot to Target even when the comparison
                // above threw.
                this.rangeBefore = Target;
                this.beforeProperties.HAlign = (int)Target.DisplayFormat.HorizontalAlignment;
                this.beforeProperties.VAlign = (int)Target.DisplayFormat.VerticalAlignment;

                this.beforeProperties.Location = Target.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing);

                // The same null mapping as for the after snapshot keeps both sides comparable.
                if (Target.NumberFormatLocal == null)
                    this.beforeProperties.NumberFormatLocal = "General (default) Style";
                else
                    this.beforeProperties.NumberFormatLocal = (string)Target.NumberFormatLocal;
            }
            return allChanges;
        }

        /// <summary>
        /// The entry's location is read from afterProperties. When both horizontal and vertical
        /// alignment changed, the vertical labels overwrite the horizontal ones, so one entry
        /// describes only the vertical change.
        /// </summary>
        private ChangeEntry CompareCellsandLogAlignment(PropertyTracker.DisplayProperties beforeProperties, PropertyTracker.DisplayProperties afterProperties)
        {
            // The workbook and sheet recorded are whichever are active when the comparison runs.
            string workbookName = applicationObject.ActiveWorkbook.Name;

            bool isMade = false;
            string _before = null;
            string _after = null;

            // The entry is produced if either side matches a listed value. For example, moving
            // from LEFT_ALIGN to an unlisted value gives before "Left Align" and a null after. A
            // change between two unlisted values gives no entry.
            if (beforeProperties.HAlign != afterProperties.HAlign)
            {
                // Both LEFT_ALIGN and 1 (xlGeneral) are labelled Left Align. Values not listed leave
                // the label null while the entry can still be produced from the other side.
                if (afterProperties.HAlign == Constants.LEFT_ALIGN || afterProperties.HAlign == 1)
                {
                    _after = "Left Align";
                    isMade = true;
                }
                if (afterProperties.HAlign == Constants.CENTER_ALIGN)
                {
                    _after = "Center Align";
                    isMade = true;
                } 
                if (afterProperties.HAlign == Constants.RIGHT_ALIGN)
                {
                    _after = "Right Align";
                    isMade = true;
                }

                if (beforeProperties.HAlign == Constants.LEFT_ALIGN || beforeProperties.HAlign == 1)
                {
                    _before = "Left Align";
                    isMade = true;
                }
                if (beforeProperties.HAlign == Constants.CENTER_ALIGN)
                {
                    _before = "Center Align";
                    isMade = true;
                }
                if (beforeProperties.HAlign == Constants.RIGHT_ALIGN)
                {
                    _before = "Right Align";
                    isMade = true;
                }
            }
            // Follows the same rule as the horizontal block, so its labels replace any set above.
            if (beforeProperties.VAlign != afterProperties.VAlign)
            {
                if (afterProperties.VAlign == Constants.TOP_ALIGN)
                {
                    _after = "Top Align";
                    isMade = true;
                }
                if (afterProperties.VAlign == Constants.MIDDLE_ALIGN)
                {
                    _after = "Middle Align";
                    isMade = true;
                }
                if (afterProperties.VAlign == Constants.BOTTOM_ALIGN)
                {
                    _after = "Bottom Align";
                    isMade = true;
                }

                if (beforeProperties.VAlign == Constants.TOP_ALIGN)
                {
                    _before = "Top Align";
                    isMade = true;
                }
                if (beforeProperties.VAlign == Constants.MIDDLE_ALIGN)
                {
                    _before = "Middle Align";
                    isMade = true;
                }
                if (beforeProperties.VAlign == Constants.BOTTOM_ALIGN)
                {
                    _before = "Bottom Align";
                    isMade = true;
                }
            }
            if (isMade)
            {
                // Location comes from the after snapshot, which is the range stored on the
                // previous call.
                ChangeEntry _ChangeEntry = new ChangeEntry("AlignmentChanged", workbookName, applicationObject.ActiveSheet, afterProperties.Location, DateTime.Now, _after, _before);

                return _ChangeEntry;
            }

            return null;
        }

        /// <summary>
        /// Maps each raw format string to a label: "0%" becomes Percent, "0.0" Decimal increased,
        /// "0" Decimal decreased, and anything else General. The entry is recorded with the same
        /// "AlignmentChanged" type string as alignment changes.
        /// </summary>
        private ChangeEntry CompareCellsandLogNumberFormat(PropertyTracker.DisplayProperties beforeProperties, PropertyTracker.DisplayProperties afterProperties)
        {
            bool isMade = false;

            string workbookName = applicationObject.ActiveWorkbook.Name;

            string _before = null;
            string _after = null;

            // String != compares by value. The raw strings are compared, not the labels. So "0.00"
            // changed to "#,##0" still yields an entry, with both sides labelled "General
            // (default) Style".
            if (beforeProperties.NumberFormatLocal != afterProperties.NumberFormatLocal && (beforeProperties.NumberFormatLocal != null && afterProperties.NumberFormatLocal != null))
            {
                if (beforeProperties.NumberFormatLocal.Equals("0%"))
                    _before = "Percent (%) Style";
                else
                    _before = "General (default) Style";

                if (afterProperties.NumberFormatLocal.Equals("0%"))
                    _after = "Percent (%) Style";
                else
                    _after = "General (default) Style";

                // These checks overwrite the General default set just above, so a "0.0" or "0"
                // format gets its decimal label.
                if (beforeProperties.NumberFormatLocal.Equals("0.0"))
                    _before = "Decimal increased";

                if (afterProperties.NumberFormatLocal.Equals("0.0"))
                    _after = "Decimal increased";

                if (beforeProperties.NumberFormatLocal.Equals("0"))
                    _before = "Decimal decreased";

                if (afterProperties.NumberFormatLocal.Equals("0"))
                    _after = "Decimal decreased";

                // Any raw difference produces an entry, even when both labels end up the same.
                isMade = true;

            }

            if (isMade)
            {

                ChangeEntry _ChangeEntry = new ChangeEntry("AlignmentChanged", workbookName, applicationObject.ActiveSheet, afterProperties.Location, DateTime.Now, _after, _before);

                return _ChangeEntry;

            }

            return null;
        }


       
    }
}
