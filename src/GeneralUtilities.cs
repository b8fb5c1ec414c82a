using System;
using System.Text;
using System.Windows.Forms;

namespace ExcelAddIn_Visio
{
    class GeneralUtilities
    {
        /// <summary>
        /// Shows a message to the user and waits for OK.
        /// </summary>
        public static void Alert(String message)
        {
            MessageBox.Show(message, "Data Provenance");
        }

        /// <summary>
        /// True when int.Parse would accept the text, which every caller does next.
        /// </summary>
        public static bool IsNumeric(String text)
        {
            int number;
            return int.TryParse(text, out number);
        }

        /// <summary>
        /// Joins the pieces back into one string with nothing between them.
        /// </summary>
        public static String ConvertStringArrayToString(String[] array)
        {
            StringBuilder builder = new StringBuilder();
            foreach (String value in array)
                builder.Append(value);
            return builder.ToString();
        }
    }
}
