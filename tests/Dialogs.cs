using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Tests
{
    // Answers the dialogs a command opens, as a user would: a WinForms timer on the test's thread (it ticks
    // inside each modal loop) finds each newly shown form and hands it to the next answer.
    sealed class Dialogs : IDisposable
    {
        readonly Timer m_Timer = new Timer { Interval = 150 };
        readonly Queue<Action<Form>> m_Answers;
        readonly HashSet<Form> m_Answered = new HashSet<Form>();

        // The caption and text of each dialog answered, in order.
        public List<string> Seen { get; } = new List<string>();

        public Dialogs(params Action<Form>[] answers)
        {
            m_Answers = new Queue<Action<Form>>(answers);
            m_Timer.Tick += (s, e) => AnswerOpenForms();
            m_Timer.Start();
        }

        void AnswerOpenForms()
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!f.Visible || m_Answered.Contains(f) || m_Answers.Count == 0)
                    continue;
                m_Answered.Add(f);
                Seen.Add(f.Text + ": " + MessageText(f));
                Action<Form> answer = m_Answers.Dequeue();
                if (f.InvokeRequired)
                    f.BeginInvoke(answer, f);
                else
                    answer(f);
            }
        }

        // The text of a message box (Mono keeps it in a field), else the form's own text.
        public static string MessageText(Form f)
        {
            FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            return text != null ? (string)text.GetValue(f) : f.Text;
        }

        // Clicks the form's button with this text (a message box's OK, a dialog's Cancel…).
        public static Action<Form> Click(string buttonText)
        {
            return f => Controls(f).OfType<Button>().First(b => b.Text.Replace("&", "") == buttonText).PerformClick();
        }

        public static IEnumerable<Control> Controls(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control child in Controls(c))
                    yield return child;
            }
        }

        public void Dispose()
        {
            m_Timer.Stop();
            m_Timer.Dispose();
        }
    }
}
