/*
 * Checks the add-in's starting state and the property dialog: after loading, only record is
 * enabled on the ribbon. A PropertyDialog built from pairs shows one tab-led line per pair in its
 * first control.
 */
using System.Collections.Generic;
using Xunit;

namespace ExcelAddIn_Visio.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadedRibbonOffersRecordOnly()
        {
            string ribbon = new Session().Run("ribbon");

            Assert.Contains("recordButton: enabled", ribbon);
            Assert.Contains("stopButton: disabled", ribbon);
            Assert.Contains("updateHeadingButton: disabled", ribbon);
            Assert.Contains("toggleRange: disabled", ribbon);
            Assert.Contains("annotationBox: disabled", ribbon);
            Assert.Contains("showLogButton: disabled", ribbon);
        }

        [Fact]
        public void PropertyDialogShowsOneTabLedLinePerPair()
        {
            var pairs = new List<PropertyPair> { new PropertyPair("Sales", "Revenue", "double"), new PropertyPair("Region", "Area", "string") };

            // Each line holds only the first two values of a pair, each after a tab; the third
            // value does not appear.
            using (PropertyDialog dialog = new PropertyDialog(pairs))
                Assert.Equal("\tSales\tRevenue\r\n\tRegion\tArea\r\n", dialog.Controls[0].Text);
        }
    }
}
