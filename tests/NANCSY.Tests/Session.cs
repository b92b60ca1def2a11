using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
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
        private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        static Session()
        {
            Thread ui = new Thread(() => { foreach (Action action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        public NANCSY Form;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "nancsy-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Dialogs = new List<string>();
        private readonly Queue<Action<Form>> answers = new Queue<Action<Form>>();
        private readonly HashSet<Form> seen = new HashSet<Form>();

        // Runs test against a freshly started window; prepare may change the folder's files first.
        public static void Run(Action<Session> test, Action<Session> prepare = null)
        {
            Session session = new Session();
            Directory.CreateDirectory(Path.Combine(session.Folder, "Admin"));
            foreach (string file in new[] { "Admin/userSettings", "axesConfig.csv" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(session.Folder, file));
            Environment.CurrentDirectory = session.Folder;
            prepare?.Invoke(session);
            Exception error = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            work.Add(() =>
            {
                Timer answerer = new Timer { Interval = 50 };
                answerer.Tick += (sender, e) => session.AnswerDialogs();
                answerer.Start();
                try
                {
                    session.Form = new NANCSY();
                    session.Form.Show();
                    test(session);
                }
                catch (Exception e)
                {
                    error = e;
                }
                finally
                {
                    if (!session.Form.IsDisposed)
                        session.Form.Close();
                    session.Form.Dispose();
                    answerer.Dispose();
                    done.Set();
                }
            });
            Assert.True(done.Wait(TimeSpan.FromMinutes(2)), "the test did not end");
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        public void Answer(Action<Form> answer) => answers.Enqueue(answer);

        public void Answer(DialogResult result) => Answer(dialog => dialog.DialogResult = result);

        private void AnswerDialogs()
        {
            foreach (Form dialog in Application.OpenForms.Cast<Form>().ToList())
            {
                if (dialog == Form || !dialog.Visible || !seen.Add(dialog))
                    continue;
                Dialogs.Add(dialog.Text);
                (answers.Count > 0 ? answers.Dequeue() : d => d.DialogResult = DialogResult.Cancel)(dialog);
            }
        }

        public string PathOf(string name) => Path.Combine(Folder, name);

        public T Get<T>(string name) where T : Control => (T)Form.Controls.Find(name, true).Single();

        public string Text(string name) => Get<Control>(name).Text;

        public void Type(string name, string text) => Get<TextBox>(name).Text = text;

        public void Click(string name) => Get<Button>(name).PerformClick();

        public void Menu(string menu, string item) =>
            ((ToolStripMenuItem)Get<MenuStrip>("menuStrip1").Items[menu]).DropDownItems[item].PerformClick();

        public string Status => Get<StatusStrip>("statusStrip1").Items["statusLabel1"].Text;

        // Presses (down) or releases a button as the mouse does.
        public void Mouse(string name, bool down) =>
            typeof(Control).GetMethod(down ? "OnMouseDown" : "OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Get<Button>(name), new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });

        public void WaitFor(Func<bool> condition, double seconds = 15)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out waiting");
                Pump(0.01);
            }
        }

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
        public static string[] BoardLog()
        {
            using (FileStream log = new FileStream(Environment.GetEnvironmentVariable("BOARD_LOG"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(log).ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
