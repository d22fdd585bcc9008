using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PcscBridgeConfig.Wizards;
using VeldaNix.PCSC.Bridge.Config;
using Xunit;

namespace PcscBridge.Tests
{
    /// <summary>
    /// Plays steps against the open windows from a WinForms timer, so they also run while a
    /// modal dialog or message box waits. A step returns false to be tried again on the next
    /// tick. After 90 s the script gives up and closes the windows, the last opened first, so
    /// that every modal loop ends as it does for a user (a form disposed in its modal loop, or an
    /// exception out of it, leaves Mono's WinForms unable to show the next test's windows).
    /// </summary>
    public sealed class UiScript : IDisposable
    {
        private readonly Queue<Func<bool>> steps;
        private readonly Timer timer = new Timer { Interval = 100 };
        private readonly DateTime deadline = DateTime.Now.AddSeconds(90);
        private bool busy;

        public UiScript(params Func<bool>[] steps)
        {
            this.steps = new Queue<Func<bool>>(steps);
            timer.Tick += (s, e) => Tick();
            timer.Start();
        }

        private void Tick()
        {
            if (busy)
                return;
            busy = true;
            try
            {
                if (DateTime.Now > deadline)
                {
                    Form last = Forms().LastOrDefault(f => f.TopLevel && f.Visible);
                    last?.BeginInvoke(new Action(last.Close));
                }
                else if ((steps.Count > 0) && steps.Peek()())
                    steps.Dequeue();
            }
            finally { busy = false; }
        }

        public void AssertDone()
        {
            Assert.True(steps.Count == 0, string.Format("UI script stuck with {0} steps left", steps.Count));
        }

        public void Dispose() { timer.Stop(); timer.Dispose(); }

        /// <summary>
        /// Runs the add-device wizard with the steps; tells whether it installed a device.
        /// </summary>
        public static bool RunWizard(bool licenseOpen, List<string> knownInstanceIds, params Func<bool>[] steps)
        {
            using (var script = new UiScript(steps))
            {
                bool installed = WizardAddDevice.Run(null, new BridgeConfig(), false, knownInstanceIds, licenseOpen);
                script.AssertDone();
                return installed;
            }
        }

        public static bool RunWizard(params Func<bool>[] steps)
        {
            return RunWizard(false, new List<string>(), steps);
        }

        public static Form[] Forms()
        {
            return Application.OpenForms.Cast<Form>().ToArray();
        }

        public static Form Window(string typeName)
        {
            return Forms().LastOrDefault(f => f.GetType().Name == typeName && f.Visible);
        }

        /// <summary>
        /// The control of that name and type in the open windows, a visible one first: the pages
        /// of a wizard share control names.
        /// </summary>
        public static T Find<T>(string name) where T : Control
        {
            T[] found = Forms().SelectMany(f => f.Controls.Find(name, true)).OfType<T>().ToArray();
            return found.FirstOrDefault(c => c.Visible) ?? found.FirstOrDefault();
        }

        /// <summary>
        /// Clicks a button later, so that a modal box it opens does not block the script.
        /// </summary>
        public static bool Click(Button b)
        {
            if ((b == null) || !b.Enabled || !b.Visible)
                return false;
            b.BeginInvoke(new Action(b.PerformClick));
            return true;
        }

        public static bool Click(string name)
        {
            return Click(Find<Button>(name));
        }

        /// <summary>
        /// Answers the message box on screen with the given button and keeps its text.
        /// </summary>
        public static Func<bool> Answer(string button, List<string> texts = null)
        {
            return () =>
            {
                Form box = Window("MessageBoxForm");
                if (box == null)
                    return false;
                if (texts != null)
                    texts.Add(string.Join(" ", box.Controls.Cast<Control>().Select(c => c.Text)) + " " + box.Text);
                return Click(box.Controls.OfType<Button>().FirstOrDefault(b => b.Text == button));
            };
        }

        public static Func<bool> Wait(int ms)
        {
            DateTime until = DateTime.MaxValue;
            return () =>
            {
                if (until == DateTime.MaxValue)
                    until = DateTime.Now.AddMilliseconds(ms);
                return DateTime.Now >= until;
            };
        }

        public static Func<bool> Do(Action a)
        {
            return () => { a(); return true; };
        }

        /// <summary>
        /// The last step of an installation: waits for the installing page to end and leaves the
        /// wizard with its Cancel button, which then reads Close on success. Message boxes on the
        /// way are kept and answered OK.
        /// </summary>
        public static Func<bool> LeaveWhenInstalled(List<string> texts)
        {
            return () =>
            {
                if (Answer("OK", texts)())
                    return false;
                Button cancel = Find<Button>("btnCancel");
                return (Window("WizardAddDevice") != null) && cancel.Enabled && (cancel.Text == "Close" || texts.Count > 0) && Click(cancel);
            };
        }

        /// <summary>
        /// Runs the action and answers every message box it shows; returns "caption: text" of each.
        /// </summary>
        public static List<string> Answering(DialogResult answer, Action action)
        {
            var seen = new List<string>();
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form f in Forms().Where(f => f.GetType().Name == "MessageBoxForm"))
                    {
                        seen.Add(f.Text + ": " + f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
                        f.DialogResult = answer;
                    }
                };
                timer.Start();
                action();
            }
            return seen;
        }
    }
}
