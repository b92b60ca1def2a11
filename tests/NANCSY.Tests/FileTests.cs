using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace NANCSY.Tests
{
    // Jobs 14 to 16: the axis table, the position log, close and exit.
    public class FileTests
    {
        /// <summary>
        /// The exact first row a CSV save writes, with its column order.
        /// </summary>
        private const string Header = "Checkbox,Name,Steps,Velocity,Target,Position,Comment,Backlash,MinRange,MaxRange";

        private static void Csv(Session s, string item) => s.Menu("cSVToolStripMenuItem", item);

        [Fact]
        public void CsvSaveSaveAsAndLoad()
        {
            Session.Run(s =>
            {
                s.Type("comment1", "dusty");
                // Prepare set axis 1 to 25.000, so the saved row starts from that value.
                Csv(s, "saveToolStripMenuItem");
                string[] rows = File.ReadAllLines(s.PathOf("axesConfig.csv"));
                // Header plus eight axis rows, though the shipped settings show four axes.
                Assert.Equal(9, rows.Length);
                Assert.Equal(Header, rows[0]);
                Assert.Equal("True,Axis 1,0.010,0.200,25.000,25.000,dusty,0,0,50", rows[1]);

                s.AnswerFile(s.PathOf("copy.csv"));
                Csv(s, "saveAsToolStripMenuItem");
                Assert.Equal(rows, File.ReadAllLines(s.PathOf("copy.csv")));
                s.Type("comment1", "clean");
                // A cancelled Save As must keep copy.csv as the save target. Save then writes
                // "clean" there, and axesConfig.csv keeps "dusty".
                s.Answer(DialogResult.Cancel);
                Csv(s, "saveAsToolStripMenuItem");
                Csv(s, "saveToolStripMenuItem");
                Assert.Contains(",clean,", File.ReadAllText(s.PathOf("copy.csv")));
                Assert.Contains(",dusty,", File.ReadAllText(s.PathOf("axesConfig.csv")));

                // Position 25 of MaxRange 50 fills half the comment width.
                Assert.Equal(s.Get<TextBox>("comment1").Width / 2, s.Get<Panel>("progressStop1").Width);
                s.AnswerFile(s.PathOf("zero.csv"));
                Csv(s, "loadToolStripMenuItem");
                Assert.Equal(new[] { "Zero", "0.000" }, new[] { s.Text("name1"), s.Text("position1") });
                // Position 0.000 leaves no bar at all.
                Assert.Equal(0, s.Get<Panel>("progressStop1").Width);
            }, s =>
            {
                // zero.csv is copied before the edit below, so its axis 1 stays at 0.000 while the
                // loaded window starts at 25.000.
                File.WriteAllText(s.PathOf("zero.csv"), File.ReadAllText(s.PathOf("axesConfig.csv")).Replace("Axis 1", "Zero"));
                s.Edit("axesConfig.csv", "True,Axis 1,0.010,0.200,0.000,0.000", "True,Axis 1,0.010,0.200,25.000,25.000");
            });
        }

        [Fact]
        public void ACsvThatCannotBeReadGivesTheLockedWarning()
        {
            Session.Run(s =>
            {
                File.Copy(s.PathOf("axesConfig.csv"), s.PathOf("gone.csv"));
                // The file is deleted once the dialog is accepted, so the load finds nothing to
                // read.
                s.AnswerFile(s.PathOf("gone.csv"), () => File.Delete(s.PathOf("gone.csv")));
                Csv(s, "loadToolStripMenuItem");
                Assert.Equal("CSV file is locked", s.Dialogs.Last());
                // A failed load leaves the axes as they were.
                Assert.Equal("Axis 1", s.Text("name1"));
                s.Form.Close();
                // The failed path is still kept as csvPath and saved on close.
                Assert.Contains("csvPath=" + s.PathOf("gone.csv"), File.ReadAllText(s.PathOf("Admin/userSettings")));
                // Closing writes the CSV to that path again, so the deleted file comes back with
                // its header.
                Assert.Equal(Header, File.ReadLines(s.PathOf("gone.csv")).First());
            });
        }

        [Fact]
        public void AMissingCsvAtStartFallsBackToTheDefault()
        {
            Session.Run(s =>
            {
                // A missing CSV at start gives the locked warning before the position dialog.
                Assert.Equal(new[] { "CSV file is locked", "Set position" }, s.Dialogs);
                Assert.Equal("Axis 1", s.Text("name1"));
                s.Type("comment1", "fallback");
                Csv(s, "saveToolStripMenuItem");
                // After the fallback, Save writes to axesConfig.csv, not to missing.csv.
                Assert.Contains(",fallback,", File.ReadAllText(s.PathOf("axesConfig.csv")));
            }, s => s.Edit("Admin/userSettings", "csvPath=axesConfig.csv", "csvPath=missing.csv"));
        }

        [Fact]
        public void OpenHandsTheCsvToTheDesktopsOpener()
        {
            // Kept so PATH can be put back for later tests.
            string path = Environment.GetEnvironmentVariable("PATH");
            Session.Run(s =>
            {
                Directory.CreateDirectory(s.PathOf("bin"));
                string opener = s.PathOf("bin/xdg-open");
                // The script writes its first argument to "opened" in the session folder, the
                // current directory.
                File.WriteAllText(opener, "#!/bin/sh\necho \"$1\" > opened\n");
                Process.Start("chmod", "+x " + opener).WaitForExit();
                // Put first on PATH so this xdg-open is found before any other.
                Environment.SetEnvironmentVariable("PATH", s.PathOf("bin") + ":" + path);
                Csv(s, "openToolStripMenuItem");
                // The opener runs apart from the window, so this waits for it. It receives the
                // relative csvPath.
                s.WaitFor(() => File.Exists(s.PathOf("opened")) && File.ReadAllText(s.PathOf("opened")) == "axesConfig.csv\n");
            });
            Environment.SetEnvironmentVariable("PATH", path);
        }

        [Fact]
        public void PositionLogSavesByDateThenToTheFileSavedAs()
        {
            Session.Run(s =>
            {
                s.Click("SaveButton");
                s.Click("SaveButton");
                // One file per day, named by today's date.
                string dated = s.PathOf("Saves/" + DateTime.Today.ToString("yyyyMMdd") + ".txt");
                string[] lines = File.ReadAllLines(dated);
                // Each save adds six lines: a first line, four axis lines and a blank line. Two
                // saves make 12.
                Assert.Equal(12, lines.Length);
                Assert.Equal(new[] { "Axis 1 - Position: 0.000", "Axis 4 - Position: 0.000", "" }, new[] { lines[1], lines[4], lines[5] });

                s.AnswerFile(s.PathOf("log.txt"));
                s.Click("SaveAsButton");
                s.Click("SaveButton");
                // Save As writes one block and the next Save appends to log.txt.
                Assert.Equal(12, File.ReadAllLines(s.PathOf("log.txt")).Length);
                // After Save As, the dated file gets nothing more.
                Assert.Equal(lines, File.ReadAllLines(dated));
            });
        }

        [Fact]
        public void ExitStopsAndSavesAndTheNextStartReadsItBack()
        {
            // The second run copies the files that the first run saved here.
            string first = null;
            int log = Session.BoardLog().Length;
            Session.Run(s =>
            {
                first = s.Folder;
                s.Answer(dialog =>
                {
                    BacklashSettings settings = (BacklashSettings)dialog;
                    settings.backlash.Text = "0.005";
                    settings.MaxRange.Text = "9";
                    dialog.DialogResult = DialogResult.OK;
                });
                Session.Raise(s.Get<Label>("name1"), "OnClick", EventArgs.Empty);
                s.Click("moveUp1");
                s.WaitForStop(1, "0.010");
                // Only two axes are shown from now on, and this count must survive the restart.
                s.Menu("axesToolStripMenuItem", "axes2ToolStripMenuItem");
                s.Type("comment2", "kept");
                s.Type("target2", "1.000");
                s.Click("runButton");
                // Exit comes in the middle of this move.
                s.WaitFor(() => s.Position(2) > 0.02);
                s.Menu("fileToolStripMenuItem", "exitToolStripMenuItem");
                Assert.True(s.Form.IsDisposed);
                string settingsFile = File.ReadAllText(s.PathOf("Admin/userSettings"));
                Assert.Contains("axesCount=2", settingsFile);
                Assert.Contains("LastDirection1=down", settingsFile);
                Assert.Contains("LastDirection3=up", settingsFile);
            });
            // At 1000 steps per unit a move to 1.000 needs 1000 steps. Fewer shows that exit
            // stopped it.
            Assert.Contains(Session.BoardLog(log), line => line.StartsWith("board 15 axis 2 up") && int.Parse(line.Split(' ')[5]) < 1000);

            Session.Run(s =>
            {
                Assert.Equal(2, s.Form.axesCount);
                Assert.Equal(new[] { "0.010", "kept" }, new[] { s.Text("position1"), s.Text("comment2") });
                s.Type("target1", "20");
                // Typing 20 is clamped to the saved MaxRange of 9.
                Assert.Equal("9.000", s.Text("target1"));
                log = Session.BoardLog().Length;
                s.Click("moveUp1");
                s.WaitForStop(1, "0.020");
                // This move up sends 10 steps, with no backlash added.
                Assert.Equal("10", Session.BoardLog(log).Single().Split(' ')[5]);
            }, s =>
            {
                // Overwrites the fresh copies with the first run's saved files.
                foreach (string file in new[] { "Admin/userSettings", "axesConfig.csv" })
                    File.Copy(Path.Combine(first, file), s.PathOf(file), true);
            });
        }
    }
}
