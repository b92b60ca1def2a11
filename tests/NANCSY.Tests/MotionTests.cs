/*
 * Drives the main window through Session to check single steps, the All row, held-button jogging,
 * runs to a target, velocity dividers, backlash and the input bounds. Each check compares what the
 * window shows (position text, bar colour and width) with the moves recorded in the board log.
 * Tests that read the log first note its length and read only the lines after it, so moves from
 * start-up or earlier tests do not count. Some tests pass a prepare step that edits the copied
 * settings before the window opens, such as raising axesCount from 4 to 5.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace NANCSY.Tests
{
    // Jobs 3 to 8: moves against the board stand-in, and the values they rest on.
    public class MotionTests
    {
        /// <summary>
        /// Bar colour while an axis moves; Session.Stopped checks for red once it has stopped.
        /// </summary>
        private static readonly Color Running = Color.FromArgb(32, 193, 3);

        [Fact]
        public void StepOneAxisUpThenDown()
        {
            Session.Run(s =>
            {
                // Only the log lines written after this count are read back below.
                int log = Session.BoardLog().Length;
                s.Click("moveUp1");
                // With the default step of 0.010 the log is expected to show 10 steps, so one unit
                // of position is 1000 steps.
                s.WaitForStop(1, "0.010");
                s.Click("moveDown1");
                s.WaitForStop(1, "0.000");
                // Only the text before " position" is compared, so whatever the log adds after it
                // is ignored.
                Assert.Equal(new[] { "board 15 axis 1 up 10 steps", "board 15 axis 1 down 10 steps" },
                    Session.BoardLog(log).Select(line => line.Substring(0, line.IndexOf(" position"))));
            });
        }

        [Fact]
        public void StepAllMovesTheCheckedAxesOnly()
        {
            Session.Run(s =>
            {
                // Axis 2 is unchecked, so only axes 1, 3 and 4 step and position2 must stay at
                // 0.000.
                s.Get<CheckBox>("bigCheckBox2").Checked = false;
                s.Click("moveUpAll");
                s.WaitForStop(1, "0.010");
                s.WaitForStop(3, "0.010");
                s.WaitForStop(4, "0.010");
                Assert.Equal("0.000", s.Text("position2"));
                s.Click("moveDownAll");
                s.WaitForStop(4, "0.000");
                Assert.Equal("0.000", s.Text("position2"));
            });
        }

        [Fact]
        public void HeldButtonsMoveWhileHeldAndStopOnRelease()
        {
            Session.Run(s =>
            {
                // Only axes 1 and 5 stay checked; axis 5 exists because the prepare step raises
                // axesCount to 5.
                foreach (int axis in new[] { 2, 3, 4 })
                    s.Get<CheckBox>("bigCheckBox" + axis).Checked = false;
                int log = Session.BoardLog().Length;
                s.Mouse("MoveDownContinuous", true);
                // Both axes must pass -0.05, which shows they moved together while the button was
                // held.
                s.WaitFor(() => s.Position(1) < -0.05 && s.Position(5) < -0.05);
                s.Mouse("MoveDownContinuous", false);
                // Checked at once, without pumping, so the stop must happen inside the mouse-up
                // handler.
                Assert.True(s.Stopped(5));
                string stoppedAt = s.Text("position5");
                // Half a second of message pumping shows the position no longer changes after the
                // release.
                s.Pump(0.5);
                Assert.Equal(stoppedAt, s.Text("position5"));

                s.Mouse("MoveUpContinuous", true);
                s.WaitFor(() => s.Position(5) > double.Parse(stoppedAt) + 0.05);
                s.Mouse("MoveUpContinuous", false);
                string[] moves = Session.BoardLog(log);
                // Axis 1 is driven by board 15 axis 1 and axis 5 by board 1 axis 1, and both
                // directions must appear in the log.
                foreach (string move in new[] { "board 15 axis 1 down", "board 1 axis 1 down", "board 15 axis 1 up", "board 1 axis 1 up" })
                    Assert.Contains(moves, line => line.StartsWith(move));
            }, s => s.Edit("Admin/userSettings", "axesCount=4", "axesCount=5"));
        }

        [Fact]
        public void RunToTargetShowsTheMoveAndStopsThereOrOnStop()
        {
            Session.Run(s =>
            {
                // The prepare step changes the last field of axis 1's config line from 50 to 1, so
                // the bar measures position against 1.
                s.Type("target1", "0.300");
                s.Click("runButton");
                s.WaitFor(() => s.Position(1) > 0 && s.Position(1) < 0.3);
                // Sampled mid-move, while the position is between 0 and 0.3.
                Assert.Equal(Running, s.Get<Panel>("progressStop1").BackColor);
                s.WaitForStop(1, "0.300");
                Assert.Equal("0.300", s.Text("target1"));
                // The bar width is the comment box width scaled by position over 1, so 0.300 gives
                // 30% in integer arithmetic.
                Assert.Equal(s.Get<TextBox>("comment1").Width * 30 / 100, s.Get<Panel>("progressStop1").Width);

                s.Type("target1", "0.100");
                s.Click("runButton");
                s.WaitForStop(1, "0.100");
                Assert.Equal(s.Get<TextBox>("comment1").Width * 10 / 100, s.Get<Panel>("progressStop1").Width);

                s.Type("target1", "0.000");
                s.Click("runButton");
                s.WaitForStop(1, "0.000");
                // At position 0 the bar has no width.
                Assert.Equal(0, s.Get<Panel>("progressStop1").Width);

                s.Type("target1", "1.000");
                s.Click("runButton");
                s.WaitFor(() => s.Position(1) > 0.05);
                // Stopping mid-run leaves the axis short of 1.000, and the target box is rewritten
                // to the position it stopped at.
                s.Click("stopButton");
                Assert.True(s.Stopped(1));
                Assert.True(s.Position(1) < 1);
                Assert.Equal(s.Text("position1"), s.Text("target1"));

                // 1000 * (0.282 - 0.026) is a hair under 256 steps.
                s.Answer(dialog =>
                {
                    ((setPositionForm)dialog).MotorPosition1.Text = "0.026";
                    // Queued before the click because the dialog is modal and is answered by
                    // Session's timer while it is open.
                    dialog.DialogResult = DialogResult.OK;
                });
                s.Click("SetPositionButton");
                int log = Session.BoardLog().Length;
                s.Type("target1", "0.282");
                s.Click("runButton");
                s.WaitForStop(1, "0.282");
                // Exactly one move of 256 steps is expected, so the step count is rounded up
                // rather than cut to 255.
                Assert.StartsWith("board 15 axis 1 up 256 steps", Session.BoardLog(log).Single());
            }, s => s.Edit("axesConfig.csv", "True,Axis 1,0.010,0.200,0.000,0.000,,0,0,50", "True,Axis 1,0.010,0.200,0.000,0.000,,0,0,1"));
        }

        [Fact]
        public void NewVelocitySendsItsDividerAndTheSlowWorkerMovesBelowTheMinimum()
        {
            Session.Run(s =>
            {
                int log = Session.BoardLog().Length;
                // One press lowers the velocity from 0.200 by 0.005.
                s.Click("velocityDown1");
                Assert.Equal("0.195", s.Text("velocity1"));
                s.Click("moveUp1");
                s.WaitForStop(1, "0.010");
                s.Type("velocity1", "0.100");
                // Gives the typed velocity 1.3 seconds to be taken up before the next move uses
                // it.
                s.Pump(1.3);
                s.Click("moveUp1");
                // By the formula below, 0.195 gives 5000000 / 252720 - 1 ≈ 18.8, logged as 19, and
                // 0.100 gives 5000000 / 129600 - 1 ≈ 37.6, logged as 38.
                s.WaitForStop(1, "0.020");
                // 5000000 / (v * (80 + 1) * 1000 * 16) - 1, rounded
                Assert.Equal(new[] { "divider 19", "divider 38" }, Session.BoardLog(log).Select(line => line.Substring(line.IndexOf("divider"))));

                // Axis 1 then covers 0.020 at 0.010 while axis 5 covers 0.600 at the default
                // 0.200, and each must arrive within its 15-second wait.
                s.Type("velocity1", "0.010");
                s.Pump(1.3);
                s.Type("target1", "0.040");
                s.Type("target5", "0.600");
                s.Click("runButton");
                s.WaitForStop(5, "0.600");
                s.WaitForStop(1, "0.040");
            }, s => s.Edit("Admin/userSettings", "axesCount=4", "axesCount=5"));
        }

        [Fact]
        public void BacklashIsAddedAfterAChangeOfDirection()
        {
            Session.Run(s =>
            {
                // The answer sets a backlash of 0.005, and clicking the axis name opens the
                // dialog.
                s.Answer(dialog =>
                {
                    ((BacklashSettings)dialog).backlash.Text = "0.005";
                    dialog.DialogResult = DialogResult.OK;
                });
                Session.Raise(s.Get<Label>("name1"), "OnClick", System.EventArgs.Empty);
                int log = Session.BoardLog().Length;
                s.Click("moveUp1");
                s.WaitForStop(1, "0.010");
                s.Click("moveUp1");
                s.WaitForStop(1, "0.020");
                s.Click("moveDown1");
                s.WaitForStop(1, "0.010");
                // Field 5 of each log line is the step count: the first move and the reversal each
                // add 5 backlash steps to the usual 10, while the repeat up move does not.
                Assert.Equal(new[] { 15, 10, 15 }, Session.BoardLog(log).Select(line => int.Parse(line.Split(' ')[5])));
            });
        }

        [Fact]
        public void StepSizeVelocityAndTargetStayWithinTheirBounds()
        {
            Session.Run(s =>
            {
                // Steps above 1 become 1.000, negatives 0.000, and a non-number 1.000 even though
                // the box held 0.000 just before.
                foreach (var typed in new[] { ("1.25", "1.000"), ("-0.01", "0.000"), ("x", "1.000") })
                {
                    s.Type("steps1", typed.Item1);
                    Assert.Equal(typed.Item2, s.Text("steps1"));
                }
                // Already at its top value, so stepping up leaves it at 1.000.
                s.Click("stepsUp1");
                Assert.Equal("1.000", s.Text("steps1"));

                // The target follows the same pattern with a top of 50.000.
                foreach (var typed in new[] { ("60", "50.000"), ("-5", "0.000"), ("x", "50.000") })
                {
                    s.Type("target1", typed.Item1);
                    Assert.Equal(typed.Item2, s.Text("target1"));
                }

                // 0.200 is the top velocity; pressing up and typing 0.5 both leave it there.
                s.Click("VelocityUp1");
                Assert.Equal("0.200", s.Text("velocity1"));
                s.Type("velocity1", "0.5");
                s.Pump(1.3);
                Assert.Equal("0.200", s.Text("velocity1"));
                s.Type("velocity1", "x");
                // A non-number is replaced without a fixed wait, so the test polls for the change.
                s.WaitFor(() => s.Text("velocity1") != "x");
                Assert.Equal("0.200", s.Text("velocity1"));
                // 0.001 is accepted and pressing down does not go below it.
                s.Type("velocity1", "0.001");
                s.Click("velocityDown1");
                Assert.Equal("0.001", s.Text("velocity1"));
            });
        }

        [Fact]
        public void TheAllRowFillsTheCheckedAxes()
        {
            Session.Run(s =>
            {
                CheckBox all = s.Get<CheckBox>("allCheckBox");
                // Checking and then unchecking the All box must clear every axis checkbox from 1
                // to 4.
                all.Checked = true;
                all.Checked = false;
                Assert.All(Enumerable.Range(1, 4), axis => Assert.False(s.Get<CheckBox>("bigCheckBox" + axis).Checked));
                all.Checked = true;
                s.Get<CheckBox>("bigCheckBox2").Checked = false;

                // From the default 0.010, StepsUpAll leaves steps1 at 0.005.
                s.Click("StepsUpAll");
                Assert.Equal("0.005", s.Text("steps1"));
                // "2" is over the step limit, so checked axes get 1.000.
                s.Type("stepsAll", "2");
                Assert.Equal("1.000", s.Text("steps3"));
                s.Click("targetUpAll");
                Assert.Equal("0.050", s.Text("target4"));
                s.Type("velocityAll", "0.150");
                s.Pump(1.3);
                Assert.Equal("0.150", s.Text("velocity1"));

                // Unchecked axis 2 keeps its defaults, and axis 5, beyond the four axes shown,
                // keeps its step as well.
                Assert.Equal(new[] { "0.010", "0.200", "0.000" }, new[] { s.Text("steps2"), s.Text("velocity2"), s.Text("target2") });
                Assert.Equal("0.010", s.Text("steps5"));
            });
        }
    }
}
