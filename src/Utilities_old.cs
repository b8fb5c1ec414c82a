using System;
using Microsoft.Office.Interop.Visio;

namespace ExcelAddIn_Visio
{
    class Utilities_old
    {
        /// <summary>
        /// The stencil document with this name, opened hidden when it is not open yet.
        /// </summary>
        public static Document GetStencil(Documents documents, string stencilName)
        {
            foreach (Document document in documents)
            {
                if (document.Name.Equals(stencilName))
                    return document;
            }
            return documents.OpenEx(stencilName, (short)VisOpenSaveArgs.visOpenHidden);
        }

        /// <summary>
        /// The master of the stencil that has this name.
        /// </summary>
        public static Master GetMasterItem(Document stencil, string masterNameU)
        {
            return stencil.Masters[masterNameU];
        }
    }
}
