/*
 * Runs every test on one background STA thread that takes actions from a queue, so the window and
 * the test code share that thread. The test thread waits on an event for up to two minutes and
 * rethrows any failure with its original stack. Each Run copies the two settings files into a new
 * folder, makes it the current directory, lets prepare edit them and only then builds the window.
 * Modal dialogs are handled by a 50 ms Windows Forms timer whose ticks arrive inside the dialog's
 * own message loop, so answers must be queued before the action that opens a dialog. Waits pump
 * messages instead of blocking, because the tested code runs on the same thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Timer = System.Windows.Forms.Timer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NANCSY.Tests
{
    // The main window started as Program starts it, on one UI thread shared by all tests, in a
    // folder of its own holding copies of the shipped Admin/userSettings and axesConfig.csv.
    // Dialogs are answered in turn from a queue; one with no answer queued is cancelled.
    internal sealed class Session
    {
        /// <summary>
        /// Actions run one at a time in the order added, so sessions never overlap on the UI
        /// thread.
        /// </summary>
        private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        /// <summary>
        /// Runs once per test process; the thread is a background thread so it does not keep the
        /// process alive, and it is STA as Windows Forms requires.
        /// </summary>
        static Session()
        {
            Thread ui = new Thread(() => { foreach (Action action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        public NANCSY Form;
        /// <summary>
        /// The "N" Guid format gives 32 hex digits without hyphens, a folder name used once.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "nancsy-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Titles of dialogs in the order they were first seen, including any shown while the
        /// window starts.
        /// </summary>
        public readonly List<string> Dialogs = new List<string>();
        private readonly Queue<Action<Form>> answers = new Queue<Action<Form>>();
        /// <summary>
        /// The timer fires every 50 ms while a dialog stays open; this set makes sure each dialog
        /// is answered only once.
        /// </summary>
        private readonly HashSet<Form> seen = new HashSet<Form>();

        // Runs test against a freshly started window; prepare may change the folder's files first.
        public static void Run(Action<Session> test, Action<Session> prepare = null)
        {
            Session session = new Session();
            Directory.CreateDirectory(Path.Combine(session.Folder, "Admin"));
            foreach (string file in new[] { "Admin/userSettings", "axesConfig.csv" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(session.Folder, file));
            // The current directory is process-wide, which is one reason test parallelization is
            // switched off.
            Environment.CurrentDirectory = session.Folder;
            // Runs before the window exists, so the window loads the edited files.
            prepare?.Invoke(session);
            Exception error = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            work.Add(() =>
            {
                // Created on the UI thread, so its ticks run there, inside any modal loop, while
                // the test code is blocked in the call that opened the dialog.
                Timer answerer = new Timer { Interval = 50 };
                answerer.Tick += (sender, e) => session.AnswerDialogs();
                answerer.Start();
                try
                {
                    session.Form = new NANCSY();
                    session.Form.Show();
                    // Runs on the UI thread, so tests may touch controls directly but must pump
                    // messages to let the window react.
                    test(session);
                }
                catch (Exception e)
                {
                    // Caught here so that the shared UI loop keeps serving later sessions; Run
                    // rethrows the exception on the test thread.
                    error = e;
                }
                finally
                {
                    // The test may already have closed the window.
                    if (!session.Form.IsDisposed)
                        session.Form.Close();
                    session.Form.Dispose();
                    answerer.Dispose();
                    done.Set();
                }
            });
            // A hung test fails here after two minutes instead of blocking the run.
            Assert.True(done.Wait(TimeSpan.FromMinutes(2)), "the test did not end");
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>
        /// Answers are used in the order dialogs first appear.
        /// </summary>
        public void Answer(Action<Form> answer) => answers.Enqueue(answer);

        public void Answer(DialogResult result) => Answer(dialog => dialog.DialogResult = result);

        // Answers a file dialog as a user does: types the path and presses Save or Open; then runs after.
        public void AnswerFile(string path, Action after = null) => Answer(dialog =>
        {
            // Puts the path in the last control whose type is exactly ComboBox, skipping derived
            // types, then clicks the first button labelled Save or Open.
            dialog.Controls.OfType<ComboBox>().Last(box => box.GetType() == typeof(ComboBox)).Text = path;
            dialog.Controls.OfType<Button>().First(button => button.Text == "Save" || button.Text == "Open").PerformClick();
            after?.Invoke();
        });

        private void AnswerDialogs()
        {
            // A copy, since answering can close forms and change OpenForms during the loop.
            foreach (Form dialog in Application.OpenForms.Cast<Form>().ToList())
            {
                // Skips the main window, hidden forms and any form already answered; seen.Add
                // returns false for a repeat.
                if (dialog == Form || !dialog.Visible || !seen.Add(dialog))
                    continue;
                Dialogs.Add(dialog.Text);
                (answers.Count > 0 ? answers.Dequeue() : d => d.DialogResult = DialogResult.Cancel)(dialog);
            }
        }

        public string PathOf(string name) => Path.Combine(Folder, name);

        public void Edit(string file, string from, string to)
        {
            string text = System.IO.File.ReadAllText(PathOf(file));
            // Fails the test if the text is absent, so a prepare edit cannot silently miss;
            // Replace changes every occurrence.
            Assert.Contains(from, text);
            System.IO.File.WriteAllText(PathOf(file), text.Replace(from, to));
        }

        /// <summary>
        /// Searches all nested controls; Single throws unless exactly one control has the name, and
        /// the cast throws on the wrong type.
        /// </summary>
        public T Get<T>(string name) where T : Control => (T)Form.Controls.Find(name, true).Single();

        public string Text(string name) => Get<Control>(name).Text;

        /// <summary>
        /// Sets Text directly, which raises TextChanged without any key events.
        /// </summary>
        public void Type(string name, string text) => Get<TextBox>(name).Text = text;

        public void Click(string name) => Get<Button>(name).PerformClick();

        public void Menu(string menu, string item) =>
            ((ToolStripMenuItem)Get<MenuStrip>("menuStrip1").Items[menu]).DropDownItems[item].PerformClick();

        public string Status => Get<StatusStrip>("statusStrip1").Items["statusLabel1"].Text;

        // Raises an event of a control as Windows Forms does, through its On... method.
        public static void Raise(Control control, string method, EventArgs args) =>
            control.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { args });

        // Presses (down) or releases a button as the mouse does.
        public void Mouse(string name, bool down) =>
            Raise(Get<Button>(name), down ? "OnMouseDown" : "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));

        /// <summary>
        /// Invariant culture, so "0.010" parses the same on any machine.
        /// </summary>
        public double Position(int axis) => double.Parse(Text("position" + axis), CultureInfo.InvariantCulture);

        /// <summary>
        /// ARGB values are compared because Color equality also weighs whether a colour is a named
        /// known colour.
        /// </summary>
        public bool Stopped(int axis) => Get<Panel>("progressStop" + axis).BackColor.ToArgb() == Color.Red.ToArgb();

        // Waits until the axis's move has ended at the position shown.
        public void WaitForStop(int axis, string position) => WaitFor(() => Text("position" + axis) == position && Stopped(axis));

        /// <summary>
        /// Polls about every 10 ms; the condition is checked before the deadline, so one that is
        /// true at the last check still passes.
        /// </summary>
        public void WaitFor(Func<bool> condition, double seconds = 15)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out waiting");
                Pump(0.01);
            }
        }

        /// <summary>
        /// DoEvents lets timers and queued events run while the test holds the UI thread; do-while
        /// makes even a zero wait pump once.
        /// </summary>
        public void Pump(double seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            do
            {
                Application.DoEvents();
                Thread.Sleep(5);
            } while (DateTime.Now < end);
        }

        // The board stand-in's finished moves, as stubs/with-board logs them to BOARD_LOG.
        public static string[] BoardLog(int skip = 0)
        {
            // The path comes from BOARD_LOG; FileShare.ReadWrite lets the file be read while it is
            // still open for writing.
            using (FileStream log = new FileStream(Environment.GetEnvironmentVariable("BOARD_LOG"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(log).ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Skip(skip).ToArray();
        }
    }
}
