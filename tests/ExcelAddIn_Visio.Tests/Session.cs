using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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

        /// <summary>The cells of the shown sheet as "A1 text" lines.</summary>
        public List<string> Cells(string sheet = "")
        {
            return Run("show " + sheet).Split('\n').Skip(1).Select(l => l.Trim()).Where(l => l != "").ToList();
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
                dialogs.Add(form.Text + ": " + message);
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
