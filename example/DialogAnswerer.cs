using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Example
{
    /// <summary>
    /// Answers the plug-in's modal dialogs as a user at the host would: a timer, started before a
    /// call, finds each open modal form, keeps its text and clicks a button (the one named, else the
    /// first).
    /// </summary>
    public class DialogAnswerer : IDisposable
    {
        private readonly Timer _timer = new Timer { Interval = 50 };
        private readonly HashSet<Form> _answered = new HashSet<Form>();
        private readonly string _button;

        public DialogAnswerer(string button = null)
        {
            _button = button;
            _timer.Tick += Answer;
            _timer.Start();
        }

        public List<string> Texts { get; } = new List<string>();

        private void Answer(object sender, EventArgs e)
        {
            foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.Modal && !_answered.Contains(f)).ToList())
            {
                _answered.Add(form);
                // Mono's message box paints its text; the field holds it.
                FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                Texts.Add(text == null ? form.Text : (string)text.GetValue(form));
                List<Button> buttons = form.Controls.OfType<Button>().ToList();
                (buttons.FirstOrDefault(b => b.Text.Replace("&", "") == _button) ?? buttons.First()).PerformClick();
            }
        }

        public void Dispose()
        {
            _timer.Stop();
            _timer.Dispose();
        }
    }
}
