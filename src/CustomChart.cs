/*
 * Builds Excel charts and a pivot table on worksheets the caller passes in, through the Office
 * interop objects. Each method places one chart object or pivot table and then configures it.
 * Progress is reported as returned text rather than by throwing. A step log grows as the work
 * proceeds, and any exception is caught and returned with its message and stack trace after an
 * "error:" marker.
 */
using System;

using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;

namespace ExcelAddIn_Visio
{
    class CustomChart
    {
        /// <summary>
        /// Stacked bars give a Gantt layout, with the first series setting each row's offset and
        /// the second its length. The data range therefore needs at least two series; with fewer,
        /// SeriesCollection(2) throws and the error text is returned.
        /// </summary>
        public string createGanttChart(Excel.Application appObject, Excel.Worksheet chartWksht, Excel.Range dataRange)
        {
            string dbgStatus = "";
            try
            {
                dbgStatus = "inside custom chart\n";

                //this code adds a chart to the chart sheet and gives it values from the data range
                Excel.ChartObjects chartObjects = (Excel.ChartObjects)chartWksht.ChartObjects(Type.Missing);
                // Position and size are in points: left 150, top 80, 400 wide and 250 high. Each
                // call adds another chart object rather than replacing an existing one.
                Excel.ChartObject chartObject = chartObjects.Add(150, 80, 400, 250);
                Excel.Chart chart = chartObject.Chart;

                chart.ChartType = Excel.XlChartType.xlBarStacked;
                chart.SetSourceData(dataRange, Type.Missing);

                chart.ChartStyle = 27;
                // Runs before the per-series formatting below, so that clearing to the style does
                // not undo those changes.
                chart.ClearToMatchStyle();

                Excel.Series notWorkingSeries = (Excel.Series)chart.SeriesCollection(1);
                // Hiding the first stack segment leaves only the second visible, so each bar
                // appears to float, starting where the first value ends.
                notWorkingSeries.Format.Fill.Visible = Office.MsoTriState.msoFalse;

                Excel.Series workingSeries = (Excel.Series)chart.SeriesCollection(2);
                workingSeries.ApplyDataLabels(Excel.XlDataLabelsType.xlDataLabelsShowValue,
                Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                Type.Missing, Type.Missing, Type.Missing, Type.Missing);

                // remove legend
                Excel.Legend rmLegend = chart.Legend;
                rmLegend.Delete();

                // reverse the category axis
                Excel.Axis reverseAxis = (Excel.Axis)chart.Axes(Excel.XlAxisType.xlCategory, Excel.XlAxisGroup.xlPrimary);
                // Bar charts plot the first category at the bottom; reversing the axis puts the
                // first data row at the top, like a task list.
                reverseAxis.ReversePlotOrder = true;

                dbgStatus += "set the chart page\n";
                return "done: " + dbgStatus;
            }
            catch (Exception exc)
            {
                // Any steps logged before the failure stay in the returned text, which shows how
                // far the method got.
                return "status: " + dbgStatus + "error: " + exc.Message + exc.StackTrace;
            }
        }
        /// <summary>
        /// Reads columns A and B of chartWksht from row 1 through lastRowChart; for example, 5
        /// gives A1:B5. A value below 1 makes Cells throw, and the error text is returned.
        /// </summary>
        public string createPieChart(Excel.Application appObject, Excel.Worksheet chartWksht, long lastRowChart)
        {
            string dbgStatus = "";
            try
            {
                dbgStatus += "inside create pie chart\n";

                //this code adds a pie chart to the chart sheet
                Excel.ChartObjects chartObjects = (Excel.ChartObjects)chartWksht.ChartObjects(Type.Missing);
                // Sits 300 points from the left, so it overlaps a Gantt chart placed at 150 with
                // width 400 on the same sheet.
                Excel.ChartObject chartObject = chartObjects.Add(300, 80, 400, 250);
                Excel.Chart chart = chartObject.Chart;

                chart.ChartType = Excel.XlChartType.xlPieExploded;
                chart.ApplyLayout(4);
            

                object start = chartWksht.Cells[1, 1];

                object end = chartWksht.Cells[lastRowChart, 2];
                Excel.Range dataRange = chartWksht.get_Range(start, end);
                dbgStatus += "created range\n";

                chart.SetSourceData(dataRange, Type.Missing);
                dbgStatus += "set data source\n";

                // Success shows only as the absence of the error marker, since no "done:" prefix
                // is added here.
                return dbgStatus;
            }
            catch (Exception exc)
            {
                return "status: " + dbgStatus + "error: " + exc.Message + exc.StackTrace;
            }
        }
        public string createPivotTable(Excel.Application appObject, Excel.Worksheet dataWksht, Excel.Worksheet destWksht, String pivotRange)
        {
            string dbgStatus = "";
            try
            {
                dbgStatus = "in createPivotTable";
                String wkshtName = dataWksht.Name;
                Excel.Workbook objWkbk = appObject.ActiveWorkbook;
                Excel.PivotCaches pivotCacheSrc = objWkbk.PivotCaches();
                // The source reference joins the sheet name directly to pivotRange, so pivotRange
                // must carry its own separator. For example, sheet Data with !A1:C200 gives
                // Data!A1:C200.
                Excel.PivotCache pCache = pivotCacheSrc.Create(Excel.XlPivotTableSourceType.xlDatabase, wkshtName+pivotRange, Excel.XlPivotTableVersionList.xlPivotTableVersion12);

                dbgStatus = dbgStatus + "pCache this data " + wkshtName + pivotRange + " \n";

                // create a pivot table
                // 1. destination location, 2. name, 3. read data option, 4. table version
                Excel.Range destLocation = destWksht.get_Range("A1", Type.Missing);
                // The table starts at A1 of destWksht and takes the fixed name PivotTable1.
                Excel.PivotTable pvtTable = pCache.CreatePivotTable(destLocation, "PivotTable1", Type.Missing, Excel.XlPivotTableVersionList.xlPivotTableVersion12);
                dbgStatus = dbgStatus + "created pivot table\n";

                // These names must match header cells of the source range; a missing header makes
                // PivotFields throw, and the error text is returned.
                Excel.PivotField rowField1 = pvtTable.PivotFields("Task");
                Excel.PivotField rowField2 = pvtTable.PivotFields("Filename");
                // Counting Timestamp gives the number of source rows for each Task and Filename
                // pair.
                Excel.PivotField dataField = pvtTable.AddDataField(pvtTable.PivotFields("Timestamp"), "Count of Timestamp", Excel.XlConsolidationFunction.xlCount);

                rowField1.Orientation = Excel.XlPivotFieldOrientation.xlRowField;
                rowField1.Position = 1;
                rowField2.Orientation = Excel.XlPivotFieldOrientation.xlRowField;
                // With Task at position 1, Filename rows are nested under each Task.
                rowField2.Position = 2;
                dataField.Orientation = Excel.XlPivotFieldOrientation.xlDataField;

                return dbgStatus;
            }
            catch (Exception exc)
            {
                return "status: " + dbgStatus + "error: " + exc.Message + exc.StackTrace;
            }
        }
    }
}
