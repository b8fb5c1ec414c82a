/*
 * Fills the text box tB_Output with one line per PropertyPair, in list order: a tab, ExcelName, a
 * tab, VisioName.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace ExcelAddIn_Visio
{
    public partial class PropertyDialog : Form
    {
        public PropertyDialog(List<PropertyPair> list)
        {
            InitializeComponent();
            foreach (PropertyPair pair in list)
                tB_Output.Text += "\t" + pair.ExcelName + "\t" + pair.VisioName + "\r\n";
        }
    }
}
