/*
 * Checks the dialogs that set range, backlash, positions and axis count, the zero and relative
 * display, and the notes view. Dialogs are answered through queued answers that a helper sets up
 * before the click that opens them. TypedTarget probes an axis's range through how its target box
 * clamps a typed 5.
 */
using System;
using System.Windows.Forms;
using Xunit;

namespace NANCSY.Tests
{
    // Jobs 9 to 13: the dialogs, zero and relative display, axes shown, notes.
    public class WindowTests
    {
        /// <summary>
        /// Queues the BacklashSettings answer before raising the label click, because the dialog is
        /// modal.
        /// </summary>
        private static void Range(Session s, string maxRange, DialogResult result, int axis)
        {
            s.Answer(dialog =>
            {
                ((BacklashSettings)dialog).MaxRange.Text = maxRange;
                dialog.DialogResult = result;
            });
            Session.Raise(s.Get<Label>("name" + axis), "OnClick", EventArgs.Empty);
        }

        /// <summary>
        /// Typing "0" first guarantees that "5" is a change and is checked; it comes back as "5"
        /// within range or as the range top, such as "2.000".
        /// </summary>
        private static string TypedTarget(Session s, int axis)
        {
            s.Type("target" + axis, "0");
            s.Type("target" + axis, "5");
            return s.Text("target" + axis);
        }

        [Fact]
        public void BacklashSettingsApplyToTheAxisOrToEveryCheckedAxis()
        {
            Session.Run(s =>
            {
                // OK applies only to axis 1: its target clamps to 2.000 while axis 2 keeps 5.
                Range(s, "2", DialogResult.OK, 1);
                // Index 0 is the start-up Set position dialog.
                Assert.Equal("Axis 1: backlash and range", s.Dialogs[1]);
                Assert.Equal(new[] { "2.000", "5" }, new[] { TypedTarget(s, 1), TypedTarget(s, 2) });

                s.Get<CheckBox>("bigCheckBox3").Checked = false;
                // Yes applies to every checked axis, so axes 1 and 2 get 3 and unchecked axis 3
                // keeps its range.
                Range(s, "3", DialogResult.Yes, 2);
                Assert.Equal(new[] { "3.000", "3.000", "5" }, new[] { TypedTarget(s, 1), TypedTarget(s, 2), TypedTarget(s, 3) });

                // Cancel keeps the range at 3.
                Range(s, "4", DialogResult.Cancel, 1);
                Assert.Equal("3.000", TypedTarget(s, 1));
            });
        }

        /// <summary>
        /// Fills only the first positions.Length boxes, at most three, and leaves the rest as the
        /// dialog shows them.
        /// </summary>
        private static void SetPositions(Session s, params string[] positions)
        {
            s.Answer(dialog =>
            {
                setPositionForm form = (setPositionForm)dialog;
                TextBox[] boxes = { form.MotorPosition1, form.MotorPosition2, form.MotorPosition3 };
                for (int i = 0; i < positions.Length; i++)
                    boxes[i].Text = positions[i];
                dialog.DialogResult = DialogResult.OK;
            });
            s.Click("SetPositionButton");
        }

        [Fact]
        public void SetPositionMovesPositionAndTargetAndRefusesLetters()
        {
            Session.Run(s =>
            {
                SetPositions(s, "1.5", "2.5");
                // Both position and target take the value, shown with three decimals.
                Assert.Equal(new[] { "1.500", "1.500", "2.500", "2.500" }, new[] { s.Text("position1"), s.Text("target1"), s.Text("position2"), s.Text("target2") });

                // The letter in box 2 brings up the message; box 1 still applies, box 2 stays at
                // 2.500 and box 3 stays at 0.000 instead of 4.
                SetPositions(s, "3", "x", "4");
                Assert.Equal("Only numbers are allowed!", s.Dialogs[s.Dialogs.Count - 1]);
                Assert.Equal(new[] { "3.000", "2.500", "0.000" }, new[] { s.Text("position1"), s.Text("position2"), s.Text("position3") });
            });
        }

        [Fact]
        public void ZeroAndRelativeDisplay()
        {
            Session.Run(s =>
            {
                SetPositions(s, "1.5");
                // In absolute mode zeroing leaves the shown position at 1.500.
                s.Click("zero1");
                Assert.Equal("1.500", s.Text("position1"));
                s.Click("delta1");
                // In relative mode the position reads 0.000 from the zero and the button reads A.
                Assert.Equal(new[] { "0.000", "A" }, new[] { s.Text("position1"), s.Text("delta1") });
                s.Click("moveUp1");
                s.WaitForStop(1, "0.010");
                s.Click("delta1");
                // Back in absolute mode the 0.010 step shows as 1.510 and the button reads R.
                Assert.Equal(new[] { "1.510", "R" }, new[] { s.Text("position1"), s.Text("delta1") });
            });
        }

        [Fact]
        public void AxesShownFromTheMenuAndTheCustomDialog()
        {
            Session.Run(s =>
            {
                TableLayoutPanel rows = s.Get<TableLayoutPanel>("tableLayoutPanel1");
                string[] items = { "axes1ToolStripMenuItem", "axes2ToolStripMenuItem", "axes3ToolStripMenuItem", "axes4ToolStripMenuItem" };
                // Each menu item sets its count, with height 35 + (count - 1) * 33, from 35 for
                // one axis to 134 for four.
                for (int count = 1; count <= 4; count++)
                {
                    s.Menu("axesToolStripMenuItem", items[count - 1]);
                    Assert.Equal(count, s.Form.axesCount);
                    Assert.Equal(35 + (count - 1) * 33, rows.Height);
                }

                // OK with 7 gives 7 axes and height 233; the later Cancel with 2 leaves 7.
                foreach (DialogResult result in new[] { DialogResult.OK, DialogResult.Cancel })
                {
                    s.Answer(dialog =>
                    {
                        ((CustomAxes)dialog).customAxesCount.Value = result == DialogResult.OK ? 7 : 2;
                        dialog.DialogResult = result;
                    });
                    s.Menu("axesToolStripMenuItem", "customToolStripMenuItem");
                    Assert.Equal(7, s.Form.axesCount);
                    Assert.Equal(35 + 6 * 33, rows.Height);
                }
            });
        }

        [Fact]
        public void NotesSwitchCommentsAndBarsAndBarsFollowAResize()
        {
            Session.Run(s =>
            {
                TextBox comment = s.Get<TextBox>("comment1");
                Panel bar = s.Get<Panel>("progressStop1");
                SetPositions(s, "25");
                // Position 25 against the default range of 50 gives a bar half the comment width.
                Assert.Equal(comment.Width / 2, bar.Width);

                // Notes shows the comments and hides the bars, including row 8's.
                s.Click("notesButton");
                Assert.True(comment.Visible);
                Assert.False(s.Get<Panel>("progressStop8").Visible);
                s.Click("notesButton");
                Assert.False(comment.Visible);
                Assert.True(bar.Visible);

                int before = comment.Width;
                s.Form.Width += 200;
                // After the window grows by 200 and a resize end is raised, the comment grows by
                // 200 and the bar is scaled again.
                Session.Raise(s.Form, "OnResizeEnd", EventArgs.Empty);
                Assert.Equal(before + 200, comment.Width);
                Assert.Equal(comment.Width / 2, bar.Width);
            });
        }
    }
}
