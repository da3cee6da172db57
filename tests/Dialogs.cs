using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

// WinForms under Mono draws through libgdiplus and pango, which one thread at a time must use.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Answers the dialogs a command opens, as a user would: a timer finds the next expected form, by a part of
    // its caption or text, and answers it on the form's own thread. Forms that are not expected next (a progress
    // window) are left alone; a modal one left waiting too long is closed.
    sealed class Dialogs : IDisposable
    {
        /// <summary>
        /// One-shot timer: it is re-armed only after a pass ends, so two passes never run at once
        /// and never race over the queue.
        /// </summary>
        readonly System.Threading.Timer m_Timer;
        bool m_bDisposed;
        readonly Queue<KeyValuePair<string, Action<Form>>> m_Answers = new Queue<KeyValuePair<string, Action<Form>>>();
        readonly HashSet<Form> m_Answered = new HashSet<Form>();
        readonly Stopwatch m_SinceLast = Stopwatch.StartNew();

        // The caption and text of each dialog answered, in order.
        public List<string> Seen { get; } = new List<string>();

        // Before the first form, as the host does.
        static Dialogs() { RevitHost.Program.InitXlibThreads(); }

        // Pairs of the text that tells the dialog (caption or message) and its answer. The forms of earlier
        // commands are finalized first: libgdiplus must not free them while the next command's two threads draw.
        public Dialogs(params object[] expected)
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // Arguments come in pairs of a string and an Action<Form>. A trailing unpaired string
            // throws IndexOutOfRangeException, and a wrong type throws InvalidCastException.
            for (int i = 0; i < expected.Length; i += 2)
                m_Answers.Enqueue(new KeyValuePair<string, Action<Form>>((string)expected[i], (Action<Form>)expected[i + 1]));
            m_Timer = new System.Threading.Timer(s => AnswerOpenForms(), null, 100, System.Threading.Timeout.Infinite);
        }

        void AnswerOpenForms()
        {
            // The lock is shared with Dispose. Once Dispose has run, a pass returns at once and
            // never re-arms the disposed timer.
            lock (m_Answers)
            {
                if (m_bDisposed)
                    return;
                try
                {
                    AnswerOpenFormsOnce();
                }
                catch (InvalidOperationException)
                {
                    // a form closed while it was looked at: look again next time
                }
                // A form that throws anything other than InvalidOperationException ends the
                // polling, because this re-arm is then skipped.
                m_Timer.Change(100, System.Threading.Timeout.Infinite);
            }
        }

        void AnswerOpenFormsOnce()
        {
            // This takes a snapshot, because forms open and close on other threads while the loop
            // runs.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                // An answered form stays visible until its posted answer runs. Without this set,
                // the next pass could answer it again with the next expected answer.
                if (!f.Visible || m_Answered.Contains(f))
                    continue;
                // This is the same "caption: text" string that Seen records and that the tests
                // compare with.
                string text = f.Text + ": " + MessageText(f);
                // Only the head of the queue is matched, so answers must be listed in the order
                // the command opens its dialogs. The key is matched as a substring.
                if (m_Answers.Count > 0 && text.Contains(m_Answers.Peek().Key))
                {
                    m_Answered.Add(f);
                    Seen.Add(text);
                    Action<Form> answer = m_Answers.Dequeue().Value;
                    // The 30-second limit counts from the last answer, not from when this form
                    // appeared.
                    m_SinceLast.Restart();
                    // BeginInvoke does not wait, so an answer that opens another modal dialog
                    // never blocks this timer thread.
                    f.BeginInvoke(answer, f);
                }
                else if (f.Modal && m_SinceLast.Elapsed.TotalSeconds > 30)
                {
                    Seen.Add("unexpected, closed: " + text);
                    m_Answered.Add(f);
                    f.BeginInvoke(new Action(f.Close));
                }
            }
        }

        // The text of a message box (Mono keeps it in a field), else the texts of the form's labels.
        public static string MessageText(Form f)
        {
            FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            return text != null ? (string)text.GetValue(f) : string.Join(" ", Controls(f).OfType<Label>().Select(l => l.Text));
        }

        // Clicks the form's button with this text (a message box's OK, a dialog's Cancel…).
        public static Action<Form> Click(string buttonText)
        {
            // The & is stripped because it only marks the mnemonic letter. If no button has the
            // text, First throws on the form's thread, not in the timer pass.
            return f => Controls(f).OfType<Button>().First(b => b.Text.Replace("&", "") == buttonText).PerformClick();
        }

        // Types the file name into a file dialog and clicks its Save or Open button.
        public static Action<Form> FileName(string path, string buttonText)
        {
            return f =>
            {
                // The exact type and DropDown style pick the editable name box. Subclasses of
                // ComboBox and drop-down lists are passed over.
                Controls(f).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                Click(buttonText)(f);
            };
        }

        /// <summary>
        /// This walks depth first, each parent before its children, and lazily, so a caller that
        /// stops at First does not walk the rest.
        /// </summary>
        public static IEnumerable<Control> Controls(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control child in Controls(c))
                    yield return child;
            }
        }

        /// <summary>
        /// Export calls this when Execute returns, so no pass outlives its command.
        /// </summary>
        public void Dispose()
        {
            lock (m_Answers)
            {
                m_bDisposed = true;
                m_Timer.Dispose();
            }
        }
    }
}
