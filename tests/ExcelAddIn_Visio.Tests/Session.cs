using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExcelAddIn_Visio.Tests
{
    /// <summary>
    /// The add-in loaded into the Excel host, driven by the host's typed commands. Dialogs are answered
    /// as a user would: an alert with only OK is pressed; an input box takes the next queued answer
    /// (Cancel presses its Cancel button) and a Yes/No box presses the queued button.
    /// </summary>
    public class Session
    {
        public const string Cancel = "<Cancel>";
        private static readonly Queue<string> answers = new Queue<string>();
        private static readonly List<string> dialogs = new List<string>();
        private static Thread answerer;
        private readonly StringWriter output = new StringWriter();
        public readonly Host Host;

        public Session()
        {
            lock (answers)
            {
                answers.Clear();
                dialogs.Clear();
            }
            if (answerer == null)
            {
                answerer = new Thread(AnswerDialogs) { IsBackground = true };
                answerer.Start();
            }
            Host = new Host(output);
            Host.Load(typeof(Connect).Assembly.Location);
        }

        /// <summary>Starts recording on the active sheet with this heading row.</summary>
        public static Session Recording(string heading = "1")
        {
            Session session = new Session();
            session.Answer(heading).Run("click recordButton");
            return session;
        }

        public Session Answer(params string[] replies)
        {
            lock (answers)
                foreach (string reply in replies)
                    answers.Enqueue(reply);
            return this;
        }

        /// <summary>Runs the commands and returns what the host printed for them.</summary>
        public string Run(params string[] commands)
        {
            int from = output.ToString().Length;
            foreach (string command in commands)
                Host.Execute(command);
            return output.ToString().Substring(from);
        }

        /// <summary>Each dialog shown so far, as "title: message".</summary>
        public List<string> Dialogs
        {
            get { lock (answers) return dialogs.ToList(); }
        }

        /// <summary>What show prints for a sheet: its cells by address ("B2" to "42 [fill Yellow]"), and its other lines.</summary>
        public Dictionary<string, string> Sheet(string sheet = "")
        {
            var cells = new Dictionary<string, string>();
            foreach (string line in Run("show " + sheet).Split('\n').Skip(1).Select(l => l.TrimStart().TrimEnd('\r')).Where(l => l != ""))
            {
                string[] parts = line.Split(new[] { ' ' }, 2);
                cells[Regex.IsMatch(parts[0], "^[A-Z]+[0-9]+$") ? parts[0] : line] = parts.Length > 1 ? parts[1] : "";
            }
            return cells;
        }

        /// <summary>The entries of a log sheet from row 3 on, each "Task|Type|Location|New|Old" (columns A, F, E, I, J).</summary>
        public List<string> Entries(string sheet)
        {
            var cells = Sheet(sheet);
            Func<string, string> at = a => cells.TryGetValue(a, out string v) ? v.Trim() : "";
            var entries = new List<string>();
            for (int row = 3; at("F" + row) != ""; row++)
                entries.Add(string.Join("|", new[] { "A", "F", "E", "I", "J" }.Select(c => at(c + row))));
            return entries;
        }

        /// <summary>Stops recording, shows the log and returns its entries.</summary>
        public List<string> Log()
        {
            Run("click stopButton", "click showLogButton");
            return Entries(Host.App.ActiveSheet.Name);
        }

        private static void AnswerDialogs()
        {
            var handled = new HashSet<Form>();
            while (true)
            {
                Thread.Sleep(30);
                Form form;
                try
                {
                    form = System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.IsHandleCreated && !handled.Contains(f));
                }
                catch (InvalidOperationException)
                {
                    continue;
                }
                if (form == null)
                    continue;
                handled.Add(form);
                Thread.Sleep(50);
                form.BeginInvoke((Action)(() => Answer(form)));
            }
        }

        private static void Answer(Form form)
        {
            var controls = All(form).ToList();
            TextBox box = controls.OfType<TextBox>().FirstOrDefault();
            var buttons = controls.OfType<Button>().ToList();
            FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            string message = text != null ? (string)text.GetValue(form) : string.Join(" ", controls.OfType<Label>().Select(l => l.Text));
            string reply = null;
            lock (answers)
            {
                dialogs.Add(form.Text + ": " + message + (box != null ? " [" + box.Text + "]" : ""));
                if ((box != null || buttons.Count > 1) && answers.Count > 0)
                    reply = answers.Dequeue();
            }
            if (box != null && reply != null && reply != Cancel)
            {
                box.Text = reply;
                reply = "OK";
            }
            Button button = buttons.FirstOrDefault(b => b.Text.Replace("&", "") == (reply == Cancel ? "Cancel" : reply ?? "OK")) ?? buttons.Last();
            button.PerformClick();
        }

        private static IEnumerable<Control> All(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control grandChild in All(child))
                    yield return grandChild;
            }
        }
    }
}
