// Stand-in for Excel the host program: it loads a COM add-in by its ProgId, asks it for its ribbon XML,
// calls the ribbon callbacks named there, and plays the user's part from typed commands, one a line,
// raising Excel's application events. See README.md for the commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Extensibility;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public class Host
    {
        public readonly Application App = new Application();
        private readonly TextWriter output;
        private readonly Dictionary<string, string> typed = new Dictionary<string, string>();
        private object addIn;
        private XElement ribbon;

        public Host(TextWriter output)
        {
            this.output = output;
            App.ActiveWorkbook = App.Workbooks.Add("Book1");
        }

        [STAThread]
        public static void Main(string[] args)
        {
            Host host = new Host(Console.Out);
            host.Load(args[0]);
            host.Run(Console.In);
        }

        /// <summary>Creates the add-in class whose ProgId is ExcelAddIn_Visio.Connect, connects it and loads its ribbon.</summary>
        public void Load(string path)
        {
            Type type = Assembly.LoadFrom(Path.GetFullPath(path)).GetTypes()
                .First(t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == "ExcelAddIn_Visio.Connect");
            addIn = Activator.CreateInstance(type);
            // The add-in is connected with a null AddInInst, whereas Office passes the add-in's
            // COMAddIn object there.
            Array custom = new object[0];
            ((IDTExtensibility2)addIn).OnConnection(App, ext_ConnectMode.ext_cm_Startup, null, ref custom);
            ((IDTExtensibility2)addIn).OnStartupComplete(ref custom);
            ribbon = XElement.Parse(((IRibbonExtensibility)addIn).GetCustomUI("Microsoft.Excel.Workbook"));
            Call((string)ribbon.Attribute("onLoad"), new RibbonUI());
        }

        public void Run(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                try
                {
                    if (!Execute(line))
                        return;
                }
                catch (Exception e)
                {
                    Print(e);
                }
            }
            Execute("quit");
        }

        /// <summary>Carries out one user action; false after quit.</summary>
        public bool Execute(string line)
        {
            line = line.Trim();
            if (line == "" || line.StartsWith("#"))
                return true;
            string[] words = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            string arg = words.Length > 1 ? line.Substring(words[0].Length).Trim() : "";
            string text = words.Length > 2 ? words[2] : "";
            Worksheet sheet = App.ActiveSheet;
            switch (words[0])
            {
                case "workbook":
                    App.ActiveWorkbook = App.Workbooks.list.Find(b => b.Name == arg) ?? App.Workbooks.Add(arg);
                    Raise(() => App.OnWorkbookActivate(App.ActiveWorkbook));
                    break;
                case "sheet":
                    Worksheet next = (Worksheet)App.ActiveWorkbook.Sheets[arg] ?? App.ActiveWorkbook.Sheets.Append(arg);
                    App.ActiveWorkbook.ActiveSheet = next;
                    Raise(() => App.OnSheetActivate(next));
                    break;
                case "select":
                    sheet.Selection = sheet.get_Range(arg);
                    Raise(() => App.OnSheetSelectionChange(sheet, sheet.Selection));
                    break;
                case "enter":
                    Range target = sheet.get_Range(words[1]);
                    target.Formula = text;
                    Raise(() => App.OnSheetChange(sheet, target));
                    break;
                case "format":
                    sheet.get_Range(words[1]).NumberFormatLocal = text;
                    break;
                case "align":
                    int[] codes = { -4131, -4108, -4152, -4160, -4108, -4107 };
                    int where = Array.IndexOf(new[] { "left", "center", "right", "top", "middle", "bottom" }, text);
                    if (where < 3)
                        sheet.get_Range(words[1]).HorizontalAlignment = codes[where];
                    else
                        sheet.get_Range(words[1]).VerticalAlignment = codes[where];
                    break;
                case "insert":
                case "delete":
                    Range selection = sheet.Selection;
                    // A selection of plain cells is refused here, whereas Excel asks in a dialog
                    // which way to shift the cells.
                    if (!selection.IsEntireRows && !selection.IsEntireColumns)
                    {
                        output.WriteLine("refused: select entire rows or columns first");
                        break;
                    }
                    if (words[0] == "insert")
                        selection.Insert();
                    else
                        selection.Delete();
                    Raise(() => App.OnSheetChange(sheet, selection));
                    break;
                case "command":
                    Command(sheet, arg);
                    break;
                case "click":
                    XElement control = Control(arg);
                    if (Enabled(control))
                    {
                        if (control.Name.LocalName == "toggleButton")
                            Call((string)control.Attribute("onAction"), new RibbonControl(arg), !Pressed(control));
                        else
                            Call((string)control.Attribute("onAction"), new RibbonControl(arg));
                    }
                    break;
                case "type":
                    XElement box = Control(words[1]);
                    if (Enabled(box))
                    {
                        typed[words[1]] = text;
                        Call((string)box.Attribute("onChange"), new RibbonControl(words[1]), text);
                    }
                    break;
                case "ribbon":
                    foreach (XElement c in ribbon.Descendants().Where(e => e.Attribute("id") != null && e.Attribute("onAction") != null || e.Attribute("onChange") != null))
                        output.WriteLine(Describe(c));
                    break;
                case "show":
                    Show(arg == "" ? sheet : (Worksheet)App.ActiveWorkbook.Sheets[arg]);
                    break;
                case "sheets":
                    foreach (Workbook book in App.Workbooks)
                        output.WriteLine(book.Name + (book == App.ActiveWorkbook ? " (active)" : "") + ": " + string.Join(", ", book.Sheets.list.Select(s => s.Name)));
                    break;
                case "status":
                    output.WriteLine("status: " + App.StatusBar);
                    break;
                case "close":
                    Workbook closing = App.ActiveWorkbook;
                    bool cancel = false;
                    Raise(() => App.OnWorkbookBeforeClose(closing, ref cancel));
                    if (cancel)
                    {
                        output.WriteLine("close cancelled");
                        break;
                    }
                    App.Workbooks.list.Remove(closing);
                    App.ActiveWorkbook = App.Workbooks.list.LastOrDefault();
                    output.WriteLine("closed " + closing.Name);
                    if (App.ActiveWorkbook != null)
                        Raise(() => App.OnWorkbookActivate(App.ActiveWorkbook));
                    break;
                case "quit":
                    Array custom = new object[0];
                    // Quitting closes no workbook and raises no WorkbookBeforeClose, whereas Excel
                    // raises it for each open workbook as it quits.
                    Raise(() => ((IDTExtensibility2)addIn).OnBeginShutdown(ref custom));
                    Raise(() => ((IDTExtensibility2)addIn).OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom));
                    return false;
                default:
                    output.WriteLine("unknown command: " + words[0]);
                    break;
            }
            return true;
        }

        /// <summary>A built-in command on the selection, after the add-in's repurposing onAction, which may cancel it.</summary>
        private void Command(Worksheet sheet, string idMso)
        {
            XElement repurposed = ribbon.Descendants().FirstOrDefault(e => e.Name.LocalName == "command" && (string)e.Attribute("idMso") == idMso);
            if (repurposed != null)
            {
                object[] args = { new RibbonControl(idMso), false };
                Call((string)repurposed.Attribute("onAction"), args);
                if ((bool)args[1])
                    return;
            }
            Range selection = sheet.Selection;
            Range changed = null;
            switch (idMso)
            {
                case "SheetRowsInsert": changed = selection.EntireRow; changed.Insert(); break;
                case "SheetRowsDelete": changed = selection.EntireRow; changed.Delete(); break;
                case "SheetColumnsInsert": changed = selection.EntireColumn; changed.Insert(); break;
                case "SheetColumnsDelete": changed = selection.EntireColumn; changed.Delete(); break;
                case "CellsInsertSmart": changed = selection; changed.Insert(); break;
                case "Copy":
                case "Cut":
                    selection.Copy();
                    App.Clipboard.Cut = idMso == "Cut";
                    break;
                case "Paste":
                    Clip clip = App.Clipboard;
                    if (clip == null)
                        break;
                    changed = selection.get_Resize(clip.Cells.GetLength(0), clip.Cells.GetLength(1));
                    changed.PasteSpecial();
                    if (clip.Cut)
                    {
                        foreach (Range cell in clip.Source)
                            if (changed.sheet != cell.sheet || cell.Row < changed.r1 || cell.Row > changed.r2 || cell.Column < changed.c1 || cell.Column > changed.c2)
                                cell.sheet.cells.Remove((cell.Row, cell.Column));
                        App.Clipboard = null;
                    }
                    break;
                default:
                    output.WriteLine("unknown command: " + idMso);
                    return;
            }
            if (changed != null)
                Raise(() => App.OnSheetChange(sheet, changed));
        }

        private void Show(Worksheet sheet)
        {
            output.WriteLine("sheet " + sheet.Name + (sheet.Tab.Color == null ? "" : " tab " + Name(sheet.Tab.Color)));
            foreach (var kv in sheet.cells.Where(kv => kv.Value.Text != "" || kv.Value.Fill != null).OrderBy(kv => kv.Key.Item1).ThenBy(kv => kv.Key.Item2))
                output.WriteLine("  " + Worksheet.ColumnName(kv.Key.Item2) + kv.Key.Item1 + " " + kv.Value.Text + (kv.Value.Fill == null ? "" : " [fill " + Name(kv.Value.Fill) + "]"));
            int start = 0;
            foreach (var kv in sheet.outline)
            {
                if (!sheet.outline.ContainsKey(kv.Key - 1) || sheet.outline[kv.Key - 1] != kv.Value)
                    start = kv.Key;
                if (!sheet.outline.ContainsKey(kv.Key + 1) || sheet.outline[kv.Key + 1] != kv.Value)
                    output.WriteLine("  grouped rows " + start + "-" + kv.Key + " level " + kv.Value);
            }
            foreach (Chart chart in sheet.charts)
                output.WriteLine("  " + chart);
            foreach (PivotTable pivot in sheet.pivots)
                output.WriteLine("  " + pivot);
        }

        private static string Name(object color) => color is System.Drawing.Color c ? c.Name : Convert.ToString(color);

        private XElement Control(string id) => ribbon.Descendants().First(e => (string)e.Attribute("id") == id);

        /// <summary>What getEnabled says; a control without it is always enabled.</summary>
        private bool IsEnabled(XElement control)
        {
            string getEnabled = (string)control.Attribute("getEnabled");
            return getEnabled == null || true.Equals(Call(getEnabled, new RibbonControl((string)control.Attribute("id"))));
        }

        private bool Enabled(XElement control)
        {
            if (IsEnabled(control))
                return true;
            output.WriteLine("refused: " + (string)control.Attribute("id") + " is disabled");
            return false;
        }

        private bool Pressed(XElement control)
        {
            string getPressed = (string)control.Attribute("getPressed");
            return getPressed != null && true.Equals(Call(getPressed, new RibbonControl((string)control.Attribute("id"))));
        }

        private string Describe(XElement control)
        {
            string id = (string)control.Attribute("id");
            string text = id + ": " + (IsEnabled(control) ? "enabled" : "disabled");
            if (control.Name.LocalName == "toggleButton")
                text += Pressed(control) ? ", pressed" : ", not pressed";
            if (control.Name.LocalName == "editBox")
            {
                string getText = (string)control.Attribute("getText");
                text += ", text \"" + (getText != null ? Call(getText, new RibbonControl(id)) : typed.TryGetValue(id, out string t) ? t : "") + "\"";
            }
            return text;
        }

        /// <summary>Calls the add-in's callback by name; an exception it throws is printed on one line.</summary>
        private object Call(string name, params object[] args)
        {
            try
            {
                return addIn.GetType().GetMethod(name).Invoke(addIn, args);
            }
            catch (TargetInvocationException e)
            {
                Print(e.InnerException);
                return null;
            }
        }

        private void Raise(Action raise)
        {
            try
            {
                raise();
            }
            catch (Exception e)
            {
                Print(e);
            }
        }

        private void Print(Exception e) => output.WriteLine("error: " + e.GetType().Name + ": " + e.Message.Replace("\n", " "));

        private class RibbonUI : IRibbonUI
        {
            /// <summary>The host asks the callbacks afresh each time it shows or uses a control.</summary>
            public void Invalidate() { }
        }

        private class RibbonControl : IRibbonControl
        {
            public RibbonControl(string id) { Id = id; }
            public string Id { get; }
        }
    }
}
