/*
 * Checks getRowNumber: the row comes from the first cell of an address or range, a whole-row
 * reference gives its row, and a whole-column reference gives -1.
 */
using Xunit;

namespace ExcelAddIn_Visio.Tests
{
    public class WorksheetUtilitiesTests
    {
        [Fact]
        public void RowNumberComesFromTheFirstCellOfALocation()
        {
            Assert.Equal(7, WorksheetUtilities.getRowNumber("$B$7"));
            Assert.Equal(5, WorksheetUtilities.getRowNumber("$5:$5"));
            Assert.Equal(5, WorksheetUtilities.getRowNumber("$A$5:$A$12"));
            Assert.Equal(-1, WorksheetUtilities.getRowNumber("$C:$C"));
        }
    }
}
