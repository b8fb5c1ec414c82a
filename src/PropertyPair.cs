/*
 * Serializable record of three public string fields, ExcelName, VisioName and Type, each set
 * together by the constructor.
 */
using System;

namespace ExcelAddIn_Visio
{
    [Serializable()]
    public class PropertyPair
    {
        public PropertyPair(string ExcelName,string VisioName, string Type)
        {
            this.ExcelName = ExcelName;
            this.VisioName = VisioName;
            this.Type = Type;
        }

        public string ExcelName;
        public string VisioName;
        public string Type;
    }
}
