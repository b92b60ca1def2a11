using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace NANCSY
{
    public partial class NANCSY : Form
    {
		//This event method calls the routine to run to the desired target position. It is trigged when the Button runButton is clicked by the user
        private void runButton_Click(object sender, System.EventArgs e)
        {
            // The Run button and the velocity validation share this entry point; FixVelocityText
            // also calls RunToTarget when an axis leaves slow mode.
            RunToTarget();
        }
        //This Method Enables the Up button for setting the step size for the appropriate motor
        private void stepsUp_Click(object sender, EventArgs e)
        {
            Button button = (Button)sender;
            //Convert to 0 based index
            int motornumber = Convert.ToInt32(button.Name.Substring(7)) - 1;
            //Only if the stepsize in currently less then 1, is it allowed to be incremented. otherwise a step size of > 1 could cause damage to the motor.
            if (Convert.ToDouble(Motors[motornumber].Steps.Text) < MaxSteps)
            {
                Motors[motornumber].Steps.Text = (0.01 + Convert.ToDouble(Motors[motornumber].Steps.Text)).ToString("####0.000");
            }
        }

        // This event methid increments the velocity for the appropriate motor
        private void VelocityUp_Click(object sender, System.EventArgs e)
        {
            Button button = (Button)sender;
            // The "VelocityUp" prefix is 10 characters long, so the digits after it are the
            // 1-based motor number.
            int motornumber = Convert.ToInt32(button.Name.Substring(10)) - 1;

            //only increment if the velocity is currently less than the max allowable velocity for the motor
            if (Convert.ToDouble(Motors[motornumber].Velocity.Text) < maxVelocity)
            {
                // If the velocity needs to be fine tuned to a .001 precision
                if (Convert.ToDouble(Motors[motornumber].Velocity.Text) >= 0.01)
                    Motors[motornumber].Velocity.Text = (0.005 + Convert.ToDouble(Motors[motornumber].Velocity.Text)).ToString("####0.000");
                //below 0.01 the velocity is incremented by 0.001 which is the lowest velocity attainable
                else
                    Motors[motornumber].Velocity.Text = (Convert.ToDouble(Motors[motornumber].Velocity.Text) + 0.001).ToString("####0.000");
            }
            //Fix the velocity after incrementation by comparing with the acceptable values
            FixVelocityText(Motors[motornumber].Velocity, motornumber);
        }

        // This event methid increments the targetstepper box for the appropriate motor
        private void targetUp_Click(object sender, System.EventArgs e)
        {
            Button button = (Button)sender;
            // The "targetUp" prefix is 8 characters long.
            int motornumber = Convert.ToInt32(button.Name.Substring(8)) - 1;

            //if the target position currently is less than the max limit for the motors (500)
            if (Convert.ToDouble(Motors[motornumber].Target.Text) < MaxTarget)
            {
                // The target is incremented by adjusting the textbox of the target.
                Motors[motornumber].Target.Text = (0.05 + Convert.ToDouble(Motors[motornumber].Target.Text)).ToString("####0.000");
                //if the target textbox is greater than the max limit
                if (Convert.ToDouble(Motors[motornumber].Target.Text) > MaxTarget)
                {
                    // A target that steps past MaxTarget is set back to MaxTarget, so repeated
                    // clicks never push it further.
                    Motors[motornumber].Target.Text = MaxTarget.ToString("#,###0.000");
                }
            }
        }

        //This event method decrements the steps by the user clicking on the down button for the steps
        private void stepsDown_Click(object sender, System.EventArgs e)
        {
            Button button = (Button)sender;
            // The "stepsDown" prefix is 9 characters long. No lower bound is applied here;
            // steps_TextChanged raises anything below 0 back to 0.
            int motornumber = Convert.ToInt32(button.Name.Substring(9)) - 1;

            Motors[motornumber].Steps.Text = (Convert.ToDouble(Motors[motornumber].Steps.Text) - 0.01).ToString("####0.000");
        }

        // This event methid decrements the velocity for the appropriate motor
        private void velocityDown_Click(object sender, System.EventArgs e)
        {
            Button button = (Button)sender;
            // The "velocityDown" prefix is 12 characters long.
            int motornumber = Convert.ToInt32(button.Name.Substring(12)) - 1;
            // If the velocity needs to be fine tuned to a .001 precision
            if (Convert.ToDouble(Motors[motornumber].Velocity.Text) > 0.01)
                Motors[motornumber].Velocity.Text = (Convert.ToDouble(Motors[motornumber].Velocity.Text) - 0.005).ToString("####0.000");
            //at or below 0.01 the velocity is decremented by 0.001 so it does not become negative.
            else
                Motors[motornumber].Velocity.Text = (Convert.ToDouble(Motors[motornumber].Velocity.Text) - 0.001).ToString("####0.000");

            // The clamp to the 0.001..maxVelocity range happens here, so one click at 0.001 still
            // ends at 0.001. The value is also sent to the board if connected.
            FixVelocityText(Motors[motornumber].Velocity, motornumber);
        }

        // This event methid decrements the targetstepper box for the appropriate motor
        private void targetDown_Click(object sender, System.EventArgs e)
        {
            Button button = (Button)sender;
            // The "targetDown" prefix is 10 characters long. The lower bound comes from
            // target_TextChanged, which clamps to the axis MinRange.
            int motornumber = Convert.ToInt32(button.Name.Substring(10)) - 1;
            // the target is decreased by adjusting the textbox of the motor whose buttons was pressed
            Motors[motornumber].Target.Text = (Convert.ToDouble(Motors[motornumber].Target.Text ) - 0.05).ToString("####0.000");
        }
		
		// this event method is used to validate the steps if its not within a range of values.
        private void steps_TextChanged(object sender, EventArgs e)
        {
            // Sets Text again, which raises this event again. The second pass finds the value in
            // range and stops.
            TextBox textBox = (TextBox) sender;
            /*
            the steps text should not exceed 1
            use a try catch to get around the exception caused by pauses between keyboard strokes.
            */
            try
            {
                // The step size is kept within 0..1. For example, 1.25 becomes 1.000 and -0.01
                // becomes 0.000.
                if (Convert.ToDouble(textBox.Text) > MaxSteps)
                {
                    textBox.Text = MaxSteps.ToString("####0.000");
                }
                //The steps text should not go below 0.
                if (Convert.ToDouble(textBox.Text) < MinSteps)
                {
                    textBox.Text = MinSteps.ToString("####0.000");
                }
            }
            catch (FormatException)
            {
                // Text that cannot be parsed, such as an empty box while the user is typing, is
                // replaced with MaxTarget.
                textBox.Text = MaxTarget.ToString("####0.000");
            }
        }
        //This event method checks the validity of the velocity text
        public void FixVelocityText(TextBox textBox, int motorNumber)
        {
            // The if else if else statments validate the inputted value and formats it.
            // The greatest accepted value must be displayed if the velocity exceeds it.
            try
            {
                // Checking the maximum first and then the minimum leaves every parsable value in
                // 0.001..maxVelocity before it is used to compute the divider.
                if (Convert.ToDouble(textBox.Text) > maxVelocity)
                {
                    textBox.Text = maxVelocity.ToString("####0.000");
                }
                //The smallest accepted value must be displayed if the velocity exceeds it.
                if (Convert.ToDouble(textBox.Text) < 0.001)
                {
                    textBox.Text = 0.001.ToString("####0.000");
                }
            }
            catch (FormatException)
            {
                textBox.Text = maxVelocity.ToString("####0.000");
            }
            //after the calculation of the velocity from steps, prescaler, and clock frequency
            double velocity;
            // The shared velocityAll box only fans out to the per-axis boxes. Hardware writes
            // happen only for a single axis and only while connected.
            if (textBox.Name != "velocityAll" && Connected)
            {
                //Make decisions about what direction to run and what level of microsteping to apply.
                if (Convert.ToDouble(textBox.Text) >= MinVelocity)
                {
                    velocity = Convert.ToDouble(textBox.Text);
                    // if the velocity is > the minimum velocity the motor must pick the normal steps
                    if (Motors[motorNumber].Running)
                    {
                        if (Motors[motorNumber].SlowRunning)
                        {
                            Motors[motorNumber].SlowRunning = false;
                            RunToTarget();
                        }
                    }


                }
                else
                {
                    // Below MinVelocity the board divider is computed from a fixed 0.1. The slow
                    // worker produces the lower effective speed, and WorkerReset makes it restart
                    // its count.
                    velocity = 0.1;
                    Motors[motorNumber].WorkerReset = true;
                    //or if its less that the minimum, to use microstepping for smoother operation the slow worker must be employed. it increments a counter.
                    //once the slow worker counter has incremented steps per millimeter times the amount of backlash and it reached the target with an accurate known velocity it will finish the move
                    //with a normal velocity.
                    if (Motors[motorNumber].Running)
                    {
                        if (!Motors[motorNumber].SlowRunning)
                        {
                            Motors[motorNumber].SlowRunning = true;
                            try
                            {
                                // RunWorkerAsync throws InvalidOperationException when the worker
                                // is already busy. In that case the running worker keeps handling
                                // this axis.
                                slowWorker.RunWorkerAsync();
                            }
                            catch
                            {
                                // ignored
                            }
                        }
                    }
                }
                //Since the user will not likely be the type to precisely measure velocity as is necessary for this controlling scheme
                //use the steps to calculate backwards to give the user a chance to understand hwo many millimeters per second the motor can travel.
                int speedDivider = (int)(Math.Round(Clock / (velocity * (prescaler + 1) * stepsPerMilliMeter * PulsePerCycle))) - 1;
                //Choose the correct slave.Each slave has 4 memory controlling registers for running the stepper motors. 
                write(IDAddress, (byte)(Master + slaveReadAccess + slaveWriteAccess));
                // Each slave drives four motors. Motors 0-3 are on slave 15 and motors 4-7 are on
                // connectedDevices[0], so the local index is motor-4. Register 63 selects the
                // slave, and each motor owns four registers at local*4: +0 low step byte, +1 high
                // step byte, +2 speed divider, +3 run control.
                if (motorNumber > 3)
                {
                    write(IDAddress, (byte)connectedDevices[0]);
                    // The divider is 5000000 / (velocity * (prescaler+1) * stepsPerMilliMeter *
                    // 16) - 1. For example, velocity 1, prescaler 99 and 200 steps/mm give
                    // 5000000/320000 = 15.625, which rounds to 16, so 15 is written.
                    write((byte)(2 + (motorNumber - 4) * 4), (byte)speedDivider);
                }
                else
                {
                    write(IDAddress, Master);
                    // Register 2+motor*4 on slave 15 is the speed divider for motors 0-3.
                    write((byte)(2 + (motorNumber) * 4), (byte)speedDivider);
                }

            }
        }
        //This event method checks the validity of the velocity text
        public void FixVelocityAllText()
        {
            // The if else if else statments validate the inputted value and formats it.
            // The greatest accepted value must be displayed if the velocity exceeds it.
            try
            {
                // This is the same clamp as FixVelocityText, applied to the shared box before it
                // is copied.
                if (Convert.ToDouble(velocityAll.Text) > maxVelocity)
                {
                    velocityAll.Text = maxVelocity.ToString("####0.000");
                }
                //The smallest accepted value must be displayed if the velocity exceeds it.
                if (Convert.ToDouble(velocityAll.Text) < 0.001)
                {
                    velocityAll.Text = 0.001.ToString("####0.000");
                }
            }
            catch (FormatException)
            {
                velocityAll.Text = maxVelocity.ToString("####0.000");
            }
            //each of the motors have their own velocity text box which can be set simulataneously.
            for (int i = 0; i < axesCount; i++)
            {
                //If the motor in question has been checked
                if (Motors[i].Check.Checked)
                    //Update the velocity text of the motor
                    Motors[i].Velocity.Text = velocityAll.Text;
            }
        }
        //Allow the user time to finish typing
        private void velocityAll_TextChanged(object sender, EventArgs e)
        {
            // Restarting the timer on every keystroke delays validation until the typing pauses.
            // Timers[8] is the timer for the shared box.
            Timers[8].Stop();
            //start the text timer
            Timers[8].Start();
        }
        //the Velocity text has changed this event is triggered
        private void velocity_TextChanged(object sender, EventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            // Names are "velocity" plus the 1-based motor number, so the digits start at index 8.
            int motornumber = Convert.ToInt32(textBox.Name.Substring(8))-1;
            // if the user is typing the falidition will take over to complete when the user is done by use of the text timers.
            //pause the slow worker to allow the validation to complete.
            pauseWorker = true;
            // pauseWorker holds the slow worker while a typed value is still unvalidated. The tick
            // handlers release it.
            Motors[motornumber].VelocityTextUpdate = true;
            //kill the current count
            Timers[motornumber].Stop();
            //start the text timer
            Timers[motornumber].Start();
        }

        //The following eight Text timer tick event methods validate the velocity after the text is updated after a delay
        //Each motor has a textbox timer that disables after Tick is run
        //the Motors velocity text changed by event must be set back to false to allow it to be triggered again by code. if one of the other motors was also ticking the worker should be paused.
        private void textTimer0_Tick(object sender, EventArgs e)
        {
            // Stopping the timer makes each tick a one-shot after the typing pause. Validation
            // then runs once per edit.
            textTimer0.Stop();
            FixVelocityText(Motors[0].Velocity, 0);
            Motors[0].VelocityTextUpdate = false;
            // pauseWorker is cleared only when none of the eight per-axis timers is still pending.
            // This stops one finished edit from releasing the worker while another axis is
            // mid-edit.
            bool others = true;
            for (int i = 0; i < 8; i++)
                if (Timers[i].Enabled)
                    others = false;
            if (others)
                pauseWorker = false;
        }
        private void textTimer1_Tick(object sender, EventArgs e)
        {
            textTimer1.Stop();
            FixVelocityText(Motors[1].Velocity, 1);
            Motors[1].VelocityTextUpdate = false;
            bool others = true;
            for (int i = 0; i < 8; i++)
                if (Timers[i].Enabled)
                    others = false;
            if (others)
                pauseWorker = false;
        }
        private void textTimer2_Tick(object sender, EventArgs e)
        {
            textTimer2.Stop();
            FixVelocityText(Motors[2].Velocity, 2);
            Motors[2].VelocityTextUpdate = false;
            bool others = true;
            for (int i = 0; i < 8; i++)
                if (Timers[i].Enabled)
                    others = false;
            if (others)
                pauseWorker = false;
        }
        private void textTimer3_Tick(object sender, EventArgs e)
        {
            textTimer3.Stop();
            FixVelocityText(Motors[3].Velocity, 3);
            Motors[3].VelocityTextUpdate = false;
            bool others = true;
            for (int i = 0; i < 8; i++)
                if (Timers[i].Enabled)
                    others = false;
            if (others)
                pauseWorker = false;
        }
        private void textTimer4_Tick(object sender, EventArgs e)
        {
            textTimer4.Stop();
            FixVelocityText(Motors[4].Velocity, 4);
            Motors[4].VelocityTextUpdate = false;
            bool others = true;
            for (int i = 0; i < 8; i++)
                if (Timers[i].Enabled)
                    others = false;
            if (others)
                pauseWorker = false;
        }
        private void textTimer5_Tick(object sender, EventArgs e)
        {
            textTimer5.Stop();
            FixVelocityText(Motors[5].Velocity, 5);
            Motors[5].VelocityTextUpdate = false;
            bool others = true;
            for (int i = 0; i < 8; i++)
                if (Timers[i].Enabled)
                    others = false;
            if (others)
                pauseWorker = false;
        }
        private void textTimer6_Tick(object sender, EventArgs e)
        {
            textTimer6.Stop();
            FixVelocityText(Motors[6].Velocity, 6);
            Motors[6].VelocityTextUpdate = false;
            bool others = true;
            for (int i = 0; i < 8; i++)
                if (Timers[i].Enabled)
                    others = false;
            if (others)
                pauseWorker = false;
        }
        private void textTimer7_Tick(object sender, EventArgs e)
        {
            textTimer7.Stop();
            FixVelocityText(Motors[7].Velocity, 7);
            Motors[7].VelocityTextUpdate = false;
            bool others = true;
            for (int i = 0; i < 8; i++)
                if (Timers[i].Enabled)
                    others = false;
            if (others)
                pauseWorker = false;
        }
        //Function for text timer ticks allow the motors to to update automatically like the updateall textbox triggers all updates.
        private void textTimerAll_Tick(object sender, EventArgs e)
        {
            // This is a one-shot, like the per-axis timers. The copied text then fires each axis's
            // own TextChanged and timer.
            textTimerAll.Stop();
            FixVelocityAllText();
        }
        //The target textbox validation checks wether the inputted value is within the motor's range and clamps it if not.
        private void target_TextChanged(object sender, EventArgs e)
        {
            int motorNumber = 0;
            TextBox textBox = (TextBox)sender;
            // Per-axis names such as "target3" are 7 characters long. Any longer name leaves
            // motorNumber at 0, so it is clamped with motor 0's range.
            if (textBox.Name.Length < 8)
            {
                motorNumber = Convert.ToInt32(textBox.Name.Substring(6)) - 1;
            }

            try
            {
                // A target edit during slow running makes the slow worker restart its count toward
                // the new target.
                if (Motors[motorNumber].SlowRunning)
                    Motors[motorNumber].WorkerReset = true;
                // The target is clamped to the axis MinRange..MaxRange read from the spreadsheet.
                // Each reassignment fires this event again, and the second pass finds the value in
                // range.
                if (Convert.ToDouble(textBox.Text) > Motors[motorNumber].MaxRange)
                {
                    textBox.Text = Motors[motorNumber].MaxRange.ToString("####0.000");
                }
                if (Convert.ToDouble(textBox.Text) < Motors[motorNumber].MinRange)
                {
                    textBox.Text = Motors[motorNumber].MinRange.ToString("####0.000");
                }
            }
            catch (FormatException)
            {
                textBox.Text = Motors[motorNumber].MaxRange.ToString("####0.000");
            }
        }
        //When the main window is closed the database and settings are saved, the motors are stopped and the connection is closed
        private void NANCSY_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Saving runs before stop and Disconnect, so the positions written are the last ones
            // shown while the axes were live.
            SaveDatabase();
            SaveIni();
            stop(false);
            if (Connected)
            {
                Disconnect();
            }
        }
        //The user has the option to load values from a CSV file if the name and position values are still valid this is done by the Get Database Method
        private void GetDatabase()
        {
            string line;
            // The file must have a header line and then one comma-separated row per axis in the
            // column order written by SaveDatabase.
            StreamReader axisConfigDatabase = new StreamReader(csvPath);
            //Then clear the axesconfig most likely left over from a headerfile from the last. defult information.
            // A file that cannot be opened leaves the rows as they were, for SaveDatabase.
            axesConfig.Clear();
            //skip the header line
            axisConfigDatabase.ReadLine();
            // then for every line in the database add the comma delimited list to the axesconfage
            while ((line = axisConfigDatabase.ReadLine()) != null)
            {
                //if theres a delimiter add the lines to the config
                if (line.Contains(',')) axesConfig.Add(line.Split(','));
            }

            // The loop below reads rows 0-7 unconditionally. A file with fewer than eight valid
            // rows or ten columns throws here.
            axisConfigDatabase.Close();
            //Use the equivelient columns in the database to set the current motor status from the config
            for (int i = 0; i < 8; i++)
            {
                Motors[i].Check.Checked = Convert.ToBoolean(axesConfig[i][0])    ;
                Motors[i].Name.Text = axesConfig[i][1];
                Motors[i].Steps.Text = Convert.ToDouble(axesConfig[i][2]).ToString("####0.000");
                Motors[i].Velocity.Text = Convert.ToDouble(axesConfig[i][3]).ToString("####0.000");
                Motors[i].Target.Text = Convert.ToDouble(axesConfig[i][4]).ToString("####0.000");
                Motors[i].Position.Text = Convert.ToDouble(axesConfig[i][5]).ToString("####0.000");
                Motors[i].Comment.Text = axesConfig[i][6];
                Motors[i].Backlash = Convert.ToDouble(axesConfig[i][7]);
                Motors[i].MinRange = Convert.ToDouble(axesConfig[i][8]);
                Motors[i].MaxRange = Convert.ToDouble(axesConfig[i][9]);
                // LastTarget and ActualPosition are restored from the file, so moves after loading
                // start from the saved position.
                Motors[i].LastTarget = Convert.ToDouble(axesConfig[i][4]);
                Motors[i].ActualPosition = Convert.ToDouble(axesConfig[i][5]);

                //Calculate the % of the target location for the progress stop bar at the bottom. This is used to display how much of the target has been reached for that axis
                int currentProgress = (int)Math.Round(Motors[i].ActualPosition / ((Motors[i].MaxRange - Motors[i].MinRange)) * 100);
                // Progress is ActualPosition as a percentage of the range width. For example,
                // position 25 in a 0..100 range gives 25.
                if (currentProgress < 100 && currentProgress > 0)
                    Motors[i].Progress = currentProgress;
                else if (currentProgress < 100)
                    Motors[i].Progress = 0;
                else
                    Motors[i].Progress = 100;
                // display the progress bar at the bottom
                Motors[i].ProgressStop.Width = Motors[i].Comment.Width * (Motors[i].Progress) / 100;
            }
        }
        //Save the current database to the spread sheet located at the path specified by the ini
        private void SaveDatabase()
        {
            // The rows in axesConfig are reused in place. GetDatabase must have filled at least
            // eight rows of ten fields first.
            for (int i = 0; i < 8; i++)
            {
                axesConfig[i][0] = Convert.ToString(Motors[i].Check.Checked);
                axesConfig[i][1] = Motors[i].Name.Text;
                axesConfig[i][2] = Motors[i].Steps.Text;
                axesConfig[i][3] = Motors[i].Velocity.Text;
                axesConfig[i][4] = Motors[i].Target.Text;
                axesConfig[i][5] = Motors[i].Position.Text;
                axesConfig[i][6] = Motors[i].Comment.Text;
                axesConfig[i][7] = Convert.ToString(Motors[i].Backlash);
                axesConfig[i][8] = Convert.ToString(Motors[i].MinRange);
                axesConfig[i][9] = Convert.ToString(Motors[i].MaxRange);

            }
            //overwrite the file.
            File.WriteAllText(csvPath, string.Empty);
            StreamWriter axisConfigDatabase = new StreamWriter(csvPath);
            // The header order must match the column indexes used in GetDatabase, because rows are
            // read back by position.
            axisConfigDatabase.WriteLine("Checkbox,Name,Steps,Velocity,Target,Position,Comment,Backlash,MinRange,MaxRange");
            for (int i = 0; i < axesConfig.Count; i++)
            {
                // Nine fields are followed by commas and the tenth is written without one, so each
                // row splits back into exactly ten fields.
                for (int j = 0; j < 9; j++)
                    axisConfigDatabase.Write(axesConfig[i][j] + ",");

                axisConfigDatabase.Write(axesConfig[i][9]);
                axisConfigDatabase.WriteLine();
            }
            axisConfigDatabase.Close();
        }

        //Save a new Database to be used as the database. This overwrites the file with the specified name and path.
        private void SaveAsDatabase()
        {
            // This is the same write as SaveDatabase, but to a chosen file. It also becomes the
            // csvPath used by later saves and by SaveIni.
            SaveFileDialog saveDatabaseDialog = new SaveFileDialog
            {
                Filter = @"csv files (*.csv)|*.csv",
                RestoreDirectory = true
            };
            // Only if its not cancelled run the program
            if (saveDatabaseDialog.ShowDialog() == DialogResult.OK)
            {
                //the incoming data
                for (int i = 0; i < 8; i++)
                {
                    axesConfig[i][0] = Convert.ToString(Motors[i].Check.Checked);
                    axesConfig[i][1] = Motors[i].Name.Text;
                    axesConfig[i][2] = Motors[i].Steps.Text;
                    axesConfig[i][3] = Motors[i].Velocity.Text;
                    axesConfig[i][4] = Motors[i].Target.Text;
                    axesConfig[i][5] = Motors[i].Position.Text;
                    axesConfig[i][6] = Motors[i].Comment.Text;
                    axesConfig[i][7] = Convert.ToString(Motors[i].Backlash);
                    axesConfig[i][8] = Convert.ToString(Motors[i].MinRange);
                    axesConfig[i][9] = Convert.ToString(Motors[i].MaxRange);

                }
                //overwrite the file if it exists if it doesn't a new csv is created
                File.WriteAllText(saveDatabaseDialog.FileName, string.Empty);
                // csvPath is changed only after the dialog returns OK, so a cancelled dialog keeps
                // the current file.
                csvPath = saveDatabaseDialog.FileName;
                StreamWriter axisConfigDatabase = new StreamWriter(saveDatabaseDialog.FileName);
                axisConfigDatabase.WriteLine("Checkbox,Name,Steps,Velocity,Target,Position,Comment,Backlash,MinRange,MaxRange");
                for (int i = 0; i < axesConfig.Count; i++)
                {
                    for (int j = 0; j < 9; j++)
                        axisConfigDatabase.Write(axesConfig[i][j] + ",");

                    axisConfigDatabase.Write(axesConfig[i][9]);
                    axisConfigDatabase.WriteLine();
                }
                axisConfigDatabase.Close();
            }
        }
        // Open csv in external editor
        private void OpenCSVButton_Click(object sender, EventArgs e)
        {
            // Mono's shell execute hands a document to no opener, so there the desktop's opener
            // is started by name.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                System.Diagnostics.Process.Start("xdg-open", "\"" + csvPath + "\"");
            else
                System.Diagnostics.Process.Start(csvPath);
        }
        //Load Database for the motor status from a user specified spread sheet. and checking it for validity using the Get Database Event Methods.
        private void LoadButton_Click(object sender, EventArgs e)
        {
            OpenFileDialog loadDatabaseDialog = new OpenFileDialog
            {
                Filter = @"csv files (*.csv)|*.csv",
                RestoreDirectory = true
            };
            if (loadDatabaseDialog.ShowDialog() == DialogResult.OK)
            {
                csvPath = loadDatabaseDialog.FileName;
                try
                {
                    // The file can be locked when it is open in an editor such as the one started
                    // by OpenCSVButton. That surfaces as an IOException.
                    GetDatabase();
                }
                catch (IOException)
                {
                    MessageBox.Show(
@"CSV file is being used by another program. Please close CSV file and try again.",
@"CSV file is locked",
MessageBoxButtons.OK,
MessageBoxIcon.Warning);
                }
            }
        }

        //Save the position to a file. if one already exists it will record to that file if not it will write to a dated file in the Saves folder
        private void SaveButton_Click(object sender, EventArgs e)
        {
            // Until a Save As has picked a file, each save is appended to a log named by today's
            // date under Saves. A second save on the same day adds to the same file.
            string now = Convert.ToString(DateTime.Now);
            if (!saved)
            {
                string currentDate = DateTime.Today.ToString("yyyyMMdd");
                Directory.CreateDirectory("Saves");
                StreamWriter writer = new StreamWriter("Saves/" + currentDate + ".txt", true);
                writer.WriteLine(now);
                for (int i = 0; i < axesCount; i++)
                {
                    writer.WriteLine(Motors[i].Name.Text + @" - Position: " + Motors[i].Position.Text);
                }
                writer.WriteLine();
                writer.Close();
            }
            else
            {
                // filename is set only by SaveAsButton_Click, which also sets saved.
                StreamWriter writer = new StreamWriter(filename, true);
                writer.WriteLine(now);
                for (int i = 0; i < axesCount; i++)
                {
                    writer.WriteLine(Motors[i].Name.Text + @" - Position: " + Motors[i].Position.Text);
                }
                writer.WriteLine();
                writer.Close();
            }
        }

        //Save a new position file at the specified path.
        private void SaveAsButton_Click(object sender, EventArgs e)
        {
            SaveFileDialog savePosition = new SaveFileDialog();
            string currentDate = DateTime.Now.ToString("yyyy_MM_dd_HHmmss");
            savePosition.FileName = currentDate;
            savePosition.Filter = @"txt files (*.txt)|*.txt";
            savePosition.RestoreDirectory = true;
            //If the save process was cancelled the code will not be executed.
                 //the name and the position of the motor with the time stamp
            if (savePosition.ShowDialog() == DialogResult.OK)
            {
                // The file is opened in append mode, so choosing an existing file adds a block
                // instead of replacing it.
                StreamWriter writer = new StreamWriter(savePosition.FileName, true);
                writer.WriteLine(currentDate);
                for (int i = 0; i < axesCount; i++)
                {
                    writer.WriteLine(Motors[i].Name.Text + @" - Position: " + Motors[i].Position.Text);
                }
                writer.WriteLine();
                writer.Close();
                //all future saves are appended to this file
                saved = true;
                //save the file name so the same file is used from now on
                filename = savePosition.FileName;
            }
        }

        //Get the settings from the Admin/userSettings file and set the current values in the program accordingly.
        private void GetIni()
        {

            string line;
            // The file must exist under Admin relative to the working directory. Lines containing
            // "//" are skipped, matching the comment lines written by SaveIni.
            StreamReader userSettingsFile = new StreamReader("Admin/userSettings");
            /* the different setting values are separated by =. => first value = value2 the left side is the key the right side is the value
             so a key value pair is 'csvPath=somepath\\to\\the\\spreadsheet'*/
            string[] items = { };
            while ((line = userSettingsFile.ReadLine()) != null)
            {
                if (!line.Contains("//"))
                {
                    if (line.Contains('='))
                    {
                        items = line.Split('=');
                        // Only the text between the first and second '=' is kept as the value.
                        userSettings.Add(items[0], items[1]);
                    }
                }
            }
            userSettingsFile.Close();
        }
		
		//Save the current user Defined settings
        private void SaveIni()
        {
            // The file is rewritten from current values each time. Its key names must match what
            // the settings loader expects.
            File.WriteAllText("Admin/userSettings", string.Empty);
            StreamWriter userSettingsFile = new StreamWriter("Admin/userSettings");
            userSettingsFile.WriteLine("csvPath=" + csvPath);
            userSettingsFile.WriteLine("axesCount=" + axesCount.ToString());
            userSettingsFile.WriteLine("maximumAxes=" + maximumAxes.ToString());
            userSettingsFile.WriteLine("maxVelocity=" + maxVelocity.ToString());
            userSettingsFile.WriteLine("stepsPerMilliMeter=" + stepsPerMilliMeter.ToString());
            userSettingsFile.WriteLine("// 8 = no power, 248 = full power, must be divisible by 8");
            userSettingsFile.WriteLine("multiplier=" + multiplier.ToString());
            userSettingsFile.WriteLine("// divider(lower = faster) max = 200");
            userSettingsFile.WriteLine("prescaler=" + prescaler.ToString());
            userSettingsFile.WriteLine("// up OR down");
            // Keys run from LastDirection1 to LastDirection8 (1-based). A true LastDirection is
            // written as "up"; runUp clears LastDirection and runDown sets it.
            for (int i = 1; i <= 8; i++)
            {
                if(Motors[i-1].LastDirection)
                    userSettingsFile.WriteLine("LastDirection" + i.ToString() + "=up");
                else
                    userSettingsFile.WriteLine("LastDirection" + i.ToString() + "=down");
            }
            userSettingsFile.Close();
        }
        // The user can explicitly specify a position or leave the control with the default value users the initial target and setpositionform method.
        private void SetPositionButton_Click(object sender, EventArgs e)
        {
            OpenSetPositionForm(false);
        }
        //After the position has been set the user can zero that position. this applies the offset to be used as a ZeroPosition variable
        private void Zero_click(object sender, EventArgs e)
        {
            Button button = (Button)sender;
            // The "Zero" prefix is 4 characters long. The current position becomes the reference
            // for relative display.
            int motorNumber = Convert.ToInt32(button.Name.Substring(4)) - 1;
            Motors[motorNumber].ZeroPosition = Motors[motorNumber].ActualPosition;
            if(Motors[motorNumber].Delta)
                Motors[motorNumber].Position.Text = (Motors[motorNumber].ActualPosition - Motors[motorNumber].ZeroPosition).ToString("####0.000");
        }
        //The user can switch between a position relative to the ZeroPosition and the absolute position.
        private void Delta_click(object sender, EventArgs e)
        {
            Button button = (Button)sender;
            int motorNumber = Convert.ToInt32(button.Name.Substring(5)) - 1;
                // In relative mode the box shows ActualPosition minus ZeroPosition. For example,
                // actual 12.5 with zero 10 shows 2.500.
                if (!Motors[motorNumber].Delta)
                {
                    Motors[motorNumber].Delta = true;
                    Motors[motorNumber].Position.Text = (Motors[motorNumber].ActualPosition - Motors[motorNumber].ZeroPosition).ToString("####0.000");
                    button.Text = @"A";
                }
                else
                {
                    Motors[motorNumber].Delta = false;
                    Motors[motorNumber].Position.Text = Motors[motorNumber].ActualPosition.ToString("####0.000");
                    button.Text = @"R";
                }
        }
		
		// The user interface moves the algorithm moves towards the target stepper upon the user pressing the target button.
        public void RunToTarget()
        {
            //Run if and only if we are connected.
            if (Connected)
            {
                //Iterate over every motor considering validity and checked status on the gui.
                for (int i = 0; i < axesCount; i++)
                    //if the current position is has not been reached
                    if (Convert.ToDouble(Motors[i].Target.Text) != Math.Round(Motors[i].ActualPosition, 3) && Motors[i].Check.Checked && !Motors[i].SlowRunning)
                    {
                        //if we need to move up and in the up direction
                        if (Convert.ToDouble(Motors[i].Target.Text) > Motors[i].ActualPosition && !Motors[i].RunningDown)
                        {

                            // Rounding ActualPosition to 3 places matches the "####0.000" text, so
                            // a position that displays as the target counts as reached.
                            double currentSteps = 0;
                            //calculate the amount of steps to move to get from current to desired position and multiply by stepsPerMillimeter
                            currentSteps = (stepsPerMilliMeter * (Convert.ToDouble(Motors[i].Target.Text) - Motors[i].ActualPosition));
                            //if the last direction is up then calculate the backlash into the equation
                            if (Motors[i].LastDirection)
                                currentSteps += stepsPerMilliMeter * Motors[i].Backlash;
                            //send the steps the motor has to off
                            currentSteps = Math.Round(currentSteps);
                            int lowByte = Convert.ToInt16(currentSteps % 256);
                            // The step count is split into two bytes. For example, 1000 steps give
                            // a low byte of 232 and a high byte of 3, since 3*256+232 = 1000.
                            // Counts must stay below 65536 to fit.
                            int highByte = (int)(Math.Floor(currentSteps / 256));
                            //depending on what axis the motor is move to the correct slave address
                            if (i > 3)
                            {
                                // connected devices are stored in ascii right now which is less than 256.. thos isnt nessecary as the values stored in the memory registers should be stored as int or uint which are base 0 rather than base 1.
                                write(IDAddress, (byte)connectedDevices[0]);
                                // The low byte goes to register +0 and the high byte to +1. Both
                                // are written before runUp writes register +3, so the run starts
                                // with the new count.
                                write((byte)((i - 4) * 4), (byte)lowByte);
                                write((byte)(1 + (i - 4) * 4), (byte)highByte);
                            }
                            else
                            {
                                write(IDAddress, Master);
                                // Slave 15 is selected for motors 0-3 before their step registers
                                // are written.
                                write(IDAddress, Master);
                                write((byte)(i * 4), (byte)lowByte);
                                write((byte)(1 + i * 4), (byte)highByte);
                            }
                            // a routine to start the motors depending on the status of the motor.
                            runUp(i);
                            // these values keep track of the running status
                            Motors[i].RunningUp = true;
                            //this is so that we dont need to calculate the backlash figure twice.
                            Motors[i].LastTarget = Convert.ToDouble(Motors[i].Target.Text);
                            //start taking note of microsecond increments
                            timer.Start();
                        }
						//The anologe for a downward increment.
                        else if (Convert.ToDouble(Motors[i].Target.Text) < Motors[i].ActualPosition && !Motors[i].RunningUp)
                        {
                            // This mirrors the up case with the distance reversed. Backlash is
                            // added when the previous move went the other way, which is when
                            // LastDirection is false.
                            double currentSteps = 0;
                            currentSteps = (stepsPerMilliMeter * (Motors[i].ActualPosition - Convert.ToDouble(Motors[i].Target.Text)));
                            if (!Motors[i].LastDirection)
                                currentSteps += stepsPerMilliMeter * Motors[i].Backlash;
                            // This is the same two-byte split as the up case.
                            currentSteps = Math.Round(currentSteps);
                            int lowByte = Convert.ToInt16(currentSteps % 256);
                            int highByte = (int)(Math.Floor(currentSteps / 256));
                            if (i > 3)
                            {
                                write(IDAddress, (byte)connectedDevices[0]);
                                write((byte)((i - 4) * 4), (byte)lowByte);
                                write((byte)(1 + (i - 4) * 4), (byte)highByte);
                            }
                            else
                            {
                                write(IDAddress, Master);
                                write(IDAddress, Master);
                                write((byte)(i * 4), (byte)lowByte);
                                write((byte)(1 + i * 4), (byte)highByte);
                            }
                            // runDown writes the control register last, after the step count.
                            runDown(i);
                            Motors[i].RunningDown = true;
                            Motors[i].LastTarget = Convert.ToDouble(Motors[i].Target.Text);
                            timer.Start();
                        }
						//the motor has reached its destination
                        else
                        {
                            // A checked axis that passes the first test but has no allowed
                            // direction stops every axis, not only this one.
                            stop(false);
                        }
                    }

            }
        }
		// This is just a shortcut to kill all running motors
        private void stop(bool targetText)
        {
            // When disconnected, nothing is sent and only the status label changes.
            if (Connected)
            {
                //stop the kill timer.
                timer.Stop();
                //kill the slow runner if its running
                slowWorker.CancelAsync();
                // Clears the held-button state so a repeated move does not continue after the
                // stop.
                continousMouseDown = false;
                //kill the normal and fast runner
                for (int i = 0; i < connectedDevices.Count(); i++)
                {
                    //select the correct address
                    write(IDAddress, (byte) connectedDevices[i]);
                    //wiriting the multiplyer to a 0 speed results in stopping
                    for (int j = 0; j < 4; j++)
                    {
                        // Writing the bare multiplier, without the +2 or +3 run offset, stops the
                        // motor. Device i in connectedDevices drives motors i*4 to i*4+3.
                        write((byte) (3 + j * 4), multiplier);
                        //update the gui
                        Motors[j + i * 4].Running = false;
                        Motors[j + i * 4].SlowRunning = false;
                        Motors[j + i * 4].RunningDown = false;
                        Motors[j + i * 4].RunningUp = false;
                        Motors[j + i * 4].ProgressStop.BackColor = Color.Red;
                        if (targetText)
                            //remove the leftover target from the textbox
                            Motors[j + i * 4].Target.Text = Motors[j + i * 4].ActualPosition.ToString("####0.000");
                    }

                    runButton.Image = play;
                }
            }
            else
                //if not connected the user cannot properly utilize the program.
                //this alerts the user there is no connection.
                statusLabel1.Text = @"disconnected";
        }

        /*
        This routine stops the motors which setting the multiplier to 0
        1. Determines the correct slave
        2. applies the 0 multiplier
        3. updates labels
        */
        private void stop(int channel)
        {
            // This stops a single axis. The slave is selected the same way as in the run methods.
            if (Connected)
            {
                //choose the correct slave and set the multiplier
                if (channel > 3)
                {
                    write(IDAddress, (byte)connectedDevices[0]);
                    write((byte)(3 + (channel - 4) * 4), multiplier);
                }
                else
                {
                    write(IDAddress, Master);
                    write((byte)(3 + channel * 4), multiplier);
                }
                //update the gui
                Motors[channel].Running = false;
                Motors[channel].SlowRunning = false;
                Motors[channel].RunningDown = false;
                Motors[channel].RunningUp = false;
                runButton.Image = play;
                Motors[channel].ProgressStop.BackColor = Color.Red;
                // The target is reset to the current position, so a later RunToTarget does not
                // resume the old move.
                Motors[channel].Target.Text = Motors[channel].ActualPosition.ToString("####0.000");
            }
            else
                statusLabel1.Text = @"disconnected";
        }

        //The following subroutine determines the runnning state of the motor when running up or when running down
        //dependning on weither or not it is running at normal speed or microstepping mode.
        private void runUp(int motornumber)
        {
            // runUp clears LastDirection. A true value here means the previous move went the other
            // way, so the backlash run is needed.
            if (Motors[motornumber].LastDirection)
            {
                Motors[motornumber].DirectionChanged = true;
                Motors[motornumber].LastDirection = false;
            }
            runButton.Image = loading;
            //just the normal multiplier as the step size utilied is not the minimum.
            if (Convert.ToDouble(Motors[motornumber].Velocity.Text) >= MinVelocity)
            {
                if (motornumber > 3)
                {
                    write(IDAddress, (byte) connectedDevices[0]);
                    // Multiplier plus 3 runs the motor up and multiplier plus 2 runs it down. The
                    // settings file comment requires the multiplier to be divisible by 8, which
                    // leaves the low bits free for these offsets.
                    write((byte) (3 + (motornumber - 4) * 4), (byte)(3 + multiplier));
                }
                else
                {
                    write(IDAddress, Master);
                    write((byte) (3 + (motornumber) * 4), (byte)(3 + multiplier));
                }
            }
            else //must engage in the slow worker
            {
                //indicate slow running mode so the slow worker does not exit and cancel at tbe end of 1 run.
                Motors[motornumber].SlowRunning = true;
                //backlash logic is required
                if (Motors[motornumber].DirectionChanged)
                {
                    //calculate the desired speed as interpreted by the user interface
                    int speedDivider = (int)(Math.Round(Clock / (backlashSpeed * (prescaler + 1) * stepsPerMilliMeter * PulsePerCycle))) - 1;
                    //choose the correct slave
                    write(IDAddress, (byte)(Master + slaveReadAccess + slaveWriteAccess));
                    //set true so the slow function can reset the last direction to run
                    Motors[motornumber].BacklashRun = true;
                    //calculate the number of steps to move. take the backlash into account
                    double backlashSteps;
                    // The backlash distance in steps is written as the move count and driven at
                    // backlashSpeed, before the slow worker takes over. BacklashRun tells the
                    // worker this first leg is the backlash leg.
                    backlashSteps = (stepsPerMilliMeter *Motors[motornumber].Backlash);
                    //break the number up into the appropriate form to write to the slave address
                    backlashSteps = Math.Round(backlashSteps);
                    int lowByte = Convert.ToInt16(backlashSteps % 256);
                    // This is the same two-byte split as the normal move. For example, 300 steps
                    // give a low byte of 44 and a high byte of 1.
                    int highByte = (int)(Math.Floor(backlashSteps / 256));
                    //choose the correct slave and write to the appropriate register the proper microstep
                    if (motornumber > 3)
                    {
                        write(IDAddress, (byte)connectedDevices[0]);
                        write((byte)((motornumber - 4) * 4), (byte)lowByte);
                        write((byte)(1 + (motornumber - 4) * 4), (byte)highByte);
                        write((byte)(2 + (motornumber - 4) * 4), (byte)speedDivider);
                    }
                    else
                    {
                        write(IDAddress, Master);
                        write((byte)(motornumber * 4), (byte)lowByte);
                        write((byte)(1 + (motornumber) * 4), (byte)highByte);
                        write((byte)(2 + (motornumber) * 4), (byte)speedDivider);
                    }
                    //start the motor
                    if (motornumber > 3)
                    {
                        write(IDAddress, (byte)connectedDevices[0]);
                        write((byte)(3 + (motornumber - 4) * 4), (byte)(3 + multiplier));
                    }
                    else
                    {
                        write(IDAddress, Master);
                        write((byte)(3 + (motornumber) * 4), (byte)(3 + multiplier));
                    }
                }
                // When the worker is already running it continues. It sees this axis through
                // SlowRunning.
                try
                {
                    //start the slow run independant of the main thread.
                    slowWorker.RunWorkerAsync();
                }
                catch
                {
                    // ignored worker is busy
                }
            }
            //update the gui.
            Motors[motornumber].ProgressStop.BackColor = Color.FromArgb(32, 193, 3);
            // Running must be set for FixVelocityText to switch this axis between normal and slow
            // modes while it moves.
            Motors[motornumber].Running = true;
        }

        //The following subroutine determines the runnning state of the motor when running up or when running down
        //dependning on weither or not it is running at normal speed or microstepping mode.

        //The variable names are the same as above in the running up method
        private void runDown(int motornumber)
        {
			//If down is holding the motor backlash must be taken into account
            if (!Motors[motornumber].LastDirection)
            {
                // runDown sets LastDirection. A false value here means the previous move went up,
                // so the backlash must be taken up.
                Motors[motornumber].DirectionChanged = true;
                Motors[motornumber].LastDirection = true;
            }
            runButton.Image = loading;
			//select the correct slave and write to the register the steps and the multiplier to start the motor in the desired direction
            if (Convert.ToDouble(Motors[motornumber].Velocity.Text) >= MinVelocity)
            {
                if (motornumber > 3)
                {
                    write(IDAddress, (byte)connectedDevices[0]);
                    // Offset 2 on the control register selects downward running.
                    write((byte)(3 + (motornumber - 4) * 4), (byte)(2 + multiplier));
                }
                else
                {
                    write(IDAddress, Master);
                    write((byte)(3 + (motornumber) * 4), (byte)(2 + multiplier));
                }
            }
            else
            {
			//Engage microstepping mode by invoking the slow worker.
                Motors[motornumber].SlowRunning = true;
                if (Motors[motornumber].DirectionChanged)
                {
                    double backlashSteps;
                    // This is the same divider formula as FixVelocityText, using the fixed
                    // backlashSpeed so the backlash leg is driven at a known speed.
                    int speedDivider = (int)(Math.Round(Clock / (backlashSpeed * (prescaler + 1) * stepsPerMilliMeter * PulsePerCycle))) - 1;
                    write(IDAddress, (byte)(Master + slaveReadAccess + slaveWriteAccess));
                    Motors[motornumber].BacklashRun = true;
                    backlashSteps = stepsPerMilliMeter * Motors[motornumber].Backlash;
                    backlashSteps = Math.Round(backlashSteps);
                    int lowByte = Convert.ToInt16(backlashSteps % 256);
                    int highByte = (int)(Math.Floor(backlashSteps / 256));
                    if (motornumber > 3)
                    {
                        write(IDAddress, (byte)connectedDevices[0]);
                        write((byte)((motornumber - 4) * 4), (byte)lowByte);
                        write((byte)(1 + (motornumber - 4) * 4), (byte)highByte);
                        write((byte)(2 + (motornumber - 4) * 4), (byte)speedDivider);
                    }
                    else
                    {
                        write(IDAddress, Master);
                        write((byte)(motornumber * 4), (byte)lowByte);
                        write((byte)(1 + (motornumber) * 4), (byte)highByte);
                        write((byte)(2 + (motornumber) * 4), (byte)speedDivider);
                    }
                    if (motornumber > 3)
                    {
                        write(IDAddress, (byte)connectedDevices[0]);
                        write((byte)(3 + (motornumber - 4) * 4), (byte)(2 + multiplier));
                    }
                    else
                    {
                        write(IDAddress, Master);
                        write((byte)(3 + (motornumber) * 4), (byte)(2 + multiplier));
                    }
                }
                try
                {
                    slowWorker.RunWorkerAsync();
                }
                catch
                {
                    // ignored
                }
            }
            // The green bar and Running flag are set whichever speed path was taken.
            Motors[motornumber].ProgressStop.BackColor = Color.FromArgb(32, 193, 3);
            Motors[motornumber].Running = true;
        }

        //Gives the user the ability to use the down arrow to decrement the target manually without regard for initial target values.
        //The steps also give the user the ability to use microstepping for axes which were not used otherwise.
        private void moveDown_Click(object sender, EventArgs e)
        {
            if (Connected)
            {
                Button button = (Button)sender;
                // The "moveDown" prefix is 8 characters long.
                int motornumber = Convert.ToInt32(button.Name.Substring(8)) - 1;
                if (Motors[motornumber].Check.Checked)
                {
                    if (Convert.ToDouble(Motors[motornumber].Target.Text) < MaxTarget)
                    {
                        // The new target is one step size below the current position, not below
                        // the old target.
                        Motors[motornumber].Target.Text = (Motors[motornumber].ActualPosition - Convert.ToDouble(Motors[motornumber].Steps.Text)).ToString("####0.000");
                        //if the target textbox is less than the min limit
                        if (Convert.ToDouble(Motors[motornumber].Target.Text) < MinTarget)
                        {
                            Motors[motornumber].Target.Text = MinTarget.ToString("#,###0.000");
                        }
                    }
                    double currentSteps = 0;
                    // The distance is the step size. Backlash is added when the previous move was
                    // up.
                    currentSteps = stepsPerMilliMeter * Convert.ToDouble(Motors[motornumber].Steps.Text);
                    if (!Motors[motornumber].LastDirection)
                        currentSteps += stepsPerMilliMeter * Motors[motornumber].Backlash;
                    currentSteps = Math.Round(currentSteps);
                    int lowByte = Convert.ToInt16(currentSteps % 256);
                    int highByte = (int)(Math.Floor(currentSteps / 256));
                    if (motornumber > 3)
                    {
                        write(IDAddress, (byte)connectedDevices[0]);
                        write((byte)((motornumber - 4) * 4), (byte)lowByte);
                        write((byte)(1 + (motornumber - 4) * 4), (byte)highByte);
                    }
                    else
                    {
                        write(IDAddress, Master);
                        write((byte)(motornumber * 4), (byte)lowByte);
                        write((byte)(1 + (motornumber) * 4), (byte)highByte);
                    }
                    // The step registers are written before runDown starts the motor. The
                    // direction flags are set afterwards so the timer sees a downward move.
                    runDown(motornumber);
                    Motors[motornumber].RunningUp = false;
                    Motors[motornumber].RunningDown = true;
                    // LastTarget tracks the new target so the move is judged against it.
                    Motors[motornumber].LastTarget = Motors[motornumber].ActualPosition - Convert.ToDouble(Motors[motornumber].Steps.Text);
                    timer.Start();

                }
            }
        }
    }
}
