using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

namespace NANCSY
{
    public partial class NANCSY : Form
    {
        /// <summary>
        /// Обработчик события нажатия на кнопку запуска двигателя в положительную сторону (в случае Delta - вверх)
        /// </summary>
        private void moveUp_Click(object sender, EventArgs e)
        {
            if (Connected)
            {
                Button pressedButton = (Button)sender;
                // The button name carries the 1-based axis number after the 6-character "moveUp"
                // prefix. Subtracting 1 turns it into an index into Motors.
                int axisNumber = Convert.ToInt32(pressedButton.Name.Substring(6)) - 1;
                if (Motors[axisNumber].Check.Checked)
                {
                    //If target is reachable, go there.
                    if (Convert.ToDouble(Motors[axisNumber].Target.Text) < MaxTarget)
                    {
                        // The target shown is the current position plus one step size, clamped to
                        // MaxTarget below. It is only refreshed while the old target is under
                        // MaxTarget.
                        Motors[axisNumber].Target.Text = (Convert.ToDouble(Motors[axisNumber].Steps.Text) + Motors[axisNumber].ActualPosition).ToString("####0.000");
                        if (Convert.ToDouble(Motors[axisNumber].Target.Text) > MaxTarget)
                        {
                            Motors[axisNumber].Target.Text = MaxTarget.ToString("#,###0.000");
                        }
                    }

                    double steps = 0;
                    steps = stepsPerMilliMeter * Convert.ToDouble(Motors[axisNumber].Steps.Text); //КОЛ-ВО ШАГОВ/ММ

                    // Backlash is added only when the last move went the other way, so the first
                    // steps of a reversal take up the play before the axis moves.
                    if (Motors[axisNumber].LastDirection) steps += stepsPerMilliMeter * Motors[axisNumber].Backlash;

                    // Split the step count into two register bytes. For example, 1000 steps gives
                    // low byte 232 and high byte 3. The count is rounded to whole steps first, so a
                    // remainder that rounds up to 256 carries into the high byte.
                    steps = System.Math.Round(steps);
                    int lowByte = Convert.ToInt16(steps % 256);
                    // The high byte is cast to a byte when written, so only counts below 65536
                    // reach the board intact.
                    int highByte = (int)System.Math.Floor(steps / 256);

                    //Setting the quantity of halfsteps needed. 
                    if (axisNumber > 3)
                    {
                        // Axes 4 and above live on the first detected slave board. Register 0x3F
                        // selects that board, and the axis index is rebased to 0..3 on it. This
                        // throws if no slave was found.
                        write(IDAddress, (byte)connectedDevices[0]);
                        // Each axis owns four registers starting at index*4. Offset 0 holds the
                        // low count byte, 1 the high byte, 2 is read before the count, and 3 takes
                        // the direction or mode.
                        write((byte)((axisNumber - 4) * 4), (byte)lowByte);
                        write((byte)(1 + (axisNumber - 4) * 4), (byte)highByte);
                    }
                    else
                    {
                        // Axes 0..3 are addressed through board selector 0xF.
                        write(IDAddress, Master);
                        write((byte)(axisNumber * 4), (byte)lowByte);
                        write((byte)(1 + axisNumber * 4), (byte)highByte);
                    }

                    //Starting the engine.
                    runUp(axisNumber);
                    Motors[axisNumber].RunningUp = true;
                    Motors[axisNumber].RunningDown = false;
                    // LastTarget is where the move should end. The timer derives the live position
                    // from it and the count still to go.
                    Motors[axisNumber].LastTarget = Motors[axisNumber].ActualPosition + Convert.ToDouble(Motors[axisNumber].Steps.Text);

                    // Starting the timer begins the 200 ms polling of the counters. An extra Start
                    // on a running timer changes nothing.
                    timer.Start();
                }
            }
        }

        /// <summary>
        /// Обработчик события нажатия на кнопку запуска двигателя в отрицательную сторону (в случае Delta - вниз)
        /// </summary>
        private void moveDownAll_Click(object sender, EventArgs e)
        {
            if (Connected)
            {
                for (int i = 0; i < axesCount; i++)
                {
                    if (Motors[i].Check.Checked)
                    {
                        //If target is reachable, go there.
                        if (Convert.ToDouble(Motors[i].Target.Text) < MaxTarget)
                        {
                            Motors[i].Target.Text = (Motors[i].ActualPosition - Convert.ToDouble(Motors[i].Steps.Text)).ToString("####0.000");
                            if (Convert.ToDouble(Motors[i].Target.Text) < MinTarget)
                            {
                                Motors[i].Target.Text = MinTarget.ToString("#,###0.000");
                            }
                        }

                        double steps = 0;
                        steps = stepsPerMilliMeter * Convert.ToDouble(Motors[i].Steps.Text);

                        // In the down direction, backlash is added when LastDirection is false,
                        // the mirror of the up handlers.
                        if (!Motors[i].LastDirection) steps += stepsPerMilliMeter * Motors[i].Backlash;

                        steps = System.Math.Round(steps);
                        int lowByte = Convert.ToInt16(steps % 256);
                        int highByte = (int)System.Math.Floor(steps / 256);

                        //Setting the quantity of halfsteps needed. 
                        if (i > 3)
                        {
                            write(IDAddress, (byte)connectedDevices[0]);
                            write((byte)((i - 4) * 4), (byte)lowByte);
                            write((byte)(1 + (i - 4) * 4), (byte)highByte);
                        }
                        else
                        {
                            write(IDAddress, Master);
                            write((byte)(i * 4), (byte)lowByte);
                            write((byte)(1 + i * 4), (byte)highByte);
                        }

                        //Starting the engine.
                        runDown(i);
                        Motors[i].RunningUp = false;
                        Motors[i].RunningDown = true;
                        // Down moves subtract the step size, so LastTarget lies below the current
                        // position.
                        Motors[i].LastTarget = Motors[i].ActualPosition - Convert.ToDouble(Motors[i].Steps.Text);

                        timer.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Обработчик события нажатия на кнопку запуска двигателя в положительную сторону (Delta - вверх)
        /// </summary>
        private void moveUpAll_Click(object sender, EventArgs e)
        {
            if (Connected)
            {
                for (int i = 0; i < axesCount; i++)
                {
                    if (Motors[i].Check.Checked)
                    {
                        //If target is reachable, go there.
                        if (Convert.ToDouble(Motors[i].Target.Text) < MaxTarget)
                        {
                            Motors[i].Target.Text = (Convert.ToDouble(Motors[i].Steps.Text) + Motors[i].ActualPosition).ToString("####0.000");
                            if (Convert.ToDouble(Motors[i].Target.Text) > MaxTarget)
                            {
                                Motors[i].Target.Text = MaxTarget.ToString("#,###0.000");
                            }
                        }

                        double steps = 0;
                        steps = stepsPerMilliMeter * Convert.ToDouble(Motors[i].Steps.Text);

                        if (Motors[i].LastDirection) steps += stepsPerMilliMeter * Motors[i].Backlash;

                        steps = System.Math.Round(steps);
                        int lowByte = Convert.ToInt16(steps % 256);
                        int highByte = (int)System.Math.Floor(steps / 256);

                        //Setting the quantity of halfsteps needed. 
                        if (i > 3)
                        {
                            write(IDAddress, (byte)connectedDevices[0]);
                            write((byte)((i - 4) * 4), (byte)lowByte);
                            write((byte)(1 + (i - 4) * 4), (byte)highByte);
                        }
                        else
                        {
                            write(IDAddress, Master);
                            write((byte)(i * 4), (byte)lowByte);
                            write((byte)(1 + i * 4), (byte)highByte);
                        }

                        //Starting the engine.
                        runUp(i);
                        Motors[i].RunningUp = true;
                        Motors[i].RunningDown = false;
                        Motors[i].LastTarget = Motors[i].ActualPosition + Convert.ToDouble(Motors[i].Steps.Text);

                        timer.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Обработчик события нажатия на кнопку запуска двигателя в отрицательную сторону, которая работает пока нажата.
        /// </summary>
        private void MoveDownContinuous_MouseDown(object sender, MouseEventArgs e)
        {
            if (Connected)
            {
                // continousMouseDown keeps the slow worker stepping even when target and position
                // already match.
                continousMouseDown = true;
                for (int i = 0; i < axesCount; i++)
                {
                    if (Motors[i].Check.Checked)
                    {
                        // Backlash is folded into ActualPosition up front, because this path sends
                        // a fixed count and adds no extra steps.
                        if (!Motors[i].LastDirection) Motors[i].ActualPosition = Motors[i].ActualPosition + Motors[i].Backlash; 
                        
                        if (i > 3)
                        {
                            write(IDAddress, (byte)connectedDevices[0]);
                            write((byte)((i - 4) * 4), 0xFE);
                            write((byte)(1 + (i - 4) * 4), 0xFE);
                        }
                        else
                        {
                            write(IDAddress, Master);
                            write((byte)(i * 4), 0xFE);
                            write((byte)(1 + i * 4), 0xFE);
                        }

                        runDown(i);
                        Motors[i].RunningUp = false;
                        Motors[i].RunningDown = true;

                        // Hold-to-move loads the largest count used here, 0xFE*256+0xFE = 65278
                        // steps. LastTarget is set that far away so the remaining-count arithmetic
                        // in the timer still applies. Releasing the button stops the motion early.
                        Motors[i].LastTarget = Motors[i].ActualPosition - ((0xFE * 256.0) + 0xFE) / stepsPerMilliMeter;

                        timer.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Обработчик события отпускания кнопки запуска двигателя в отрицательную сторону, которая работает пока нажата, 
        /// останавливает движение двигателя
        /// </summary>
        private void MoveDownContinuous_MouseUp(object sender, MouseEventArgs e)
        {
            // stop(true) halts every moving axis, not just the one that was pressed.
            stop(true);
        }

        /// <summary>
        /// Обработчик события нажатия на кнопку запуска двигателя в положительную сторону, которая работает пока нажата
        /// </summary>
        private void MoveUpContinuous_MouseDown(object sender, MouseEventArgs e)
        {
            if (Connected)
            {
                continousMouseDown = true;

                for (int i = 0; i < axesCount; i++)
                {
                    if (Motors[i].Check.Checked)
                    {
                        if (Motors[i].LastDirection) Motors[i].ActualPosition = Motors[i].ActualPosition - Motors[i].Backlash;
                        
                        if (i > 3)
                        {
                            write(IDAddress, (byte)connectedDevices[0]);
                            write((byte)((i - 4) * 4), 0xFE);
                            write((byte)(1 + (i - 4) * 4), 0xFE);
                        }
                        else
                        {
                            write(IDAddress, Master);
                            write((byte)(i * 4), 0xFE);
                            write((byte)(1 + i * 4), 0xFE);
                        }

                        runUp(i);
                        Motors[i].RunningUp = true;
                        Motors[i].RunningDown = false;

                        Motors[i].LastTarget = Motors[i].ActualPosition + ((0xFE * 256.0) + 0xFE) / stepsPerMilliMeter;

                        timer.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Обработчик события отпускания кнопки запуска двигателя в положительную сторону, которая работает пока нажата, 
        /// останавливает движение двигателя
        /// </summary>
        private void MoveUpContinuous_MouseUp(object sender, MouseEventArgs e)
        {
            stop(true);
        }

        /// <summary>
        /// Инициализация таймера.
        /// </summary>
        public void InitTimer()
        {
            timer = new Timer();
            timer.Tick += new EventHandler(timer_Tick);
            // The microcontroller counters are read every 200 ms while any axis moves.
            timer.Interval = 200; //время в милисекундах, через которое надо считать показания с МК.
        }

        /// <summary>
        /// Процедура, которая вызывается таймером через определенные интервалы (timer.Interval)
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            for (int i = 0; i < axesCount; i++)
            {
                if (Motors[i].Running)
                {
                    if (Motors[i].BacklashRun)
                    {
                        double BacklashRunSteps = 0;

                        if (i > 3)
                        {
                            write(IDAddress, (byte)connectedDevices[0]);
                            //"Attacking" lower byte
                            read((byte)(2 + (i - 4) * 4));

                            //Take the higher, 9th, bit of steps from sensor() and read it
                            BacklashRunSteps = read((byte)(1 + (i - 4) * 4)) * 256;
                            //Take the lower, 8-bit segment of steps from sensor() and read it
                            BacklashRunSteps += read((byte)((i - 4) * 4));

                            //"Attacking" lower byte
                            read((byte)(2 + (i - 4) * 4));

                            //Take the higher, 9th, bit of steps from sensor() and read it
                            BacklashRunSteps = read((byte)(1 + (i - 4) * 4)) * 256;
                            //Take the lower, 8-bit segment of steps from sensor() and read it
                            BacklashRunSteps += read((byte)((i - 4) * 4));
                        }
                        else
                        {
                            write(IDAddress, Master);
                            //"Attacking" lower byte
                            read((byte)(2 + i * 4));

                            //Take the higher, 9th, bit of steps from sensor() and read it
                            BacklashRunSteps = read((byte)(1 + i * 4)) * 256;
                            //Take the lower, 8-bit segment of steps from sensor() and read it
                            BacklashRunSteps += read((byte)(i * 4));

                            //"Attacking" lower byte
                            read((byte)(2 + i * 4));

                            //Take the higher, 9th, bit of steps from sensor() and read it
                            BacklashRunSteps = read((byte)(1 + i * 4)) * 256;
                            //Take the lower, 8-bit segment of steps from sensor() and read it
                            BacklashRunSteps += read((byte)(i * 4));
                        }

                        //If received value is zero, we are not in backlash run anymore.
                        if (BacklashRunSteps == 0) Motors[i].BacklashRun = false;
                    }

                    //1) Подготавливает данные для дальнейшей отправки в MCU
                    //2) Запрашивает положение двигателя
                    if ((Motors[i].RunningUp || Motors[i].RunningDown) && !Motors[i].SlowRunning)
                    {
                        //Initial position check and calculation.
                        double stepsRemaining = 0;
                        double millimetresRemaining = 0;

                        if (i > 3)
                        {
                            write(IDAddress, (byte)connectedDevices[0]);
                            //"Attacking" lower byte
                            read((byte)(2 + (i - 4) * 4));

                            //Take the higher, 9th, bit of steps from sensor() and read it
                            stepsRemaining = read((byte)(1 + (i - 4) * 4)) * 256;
                            //Take the lower, 8-bit segment of steps from sensor() and read it
                            stepsRemaining += read((byte)((i - 4) * 4));

                            //"Attacking" lower byte
                            read((byte)(2 + (i - 4) * 4));

                            //Take the higher, 9th, bit of steps from sensor() and read it
                            stepsRemaining = read((byte)(1 + (i - 4) * 4)) * 256;
                            //Take the lower, 8-bit segment of steps from sensor() and read it
                            stepsRemaining += read((byte)((i - 4) * 4));
                        }
                        else
                        {
                            write(IDAddress, Master);
                            //"Attacking" lower byte
                            read((byte)(2 + i * 4));

                            //Take the higher, 9th, bit of steps from sensor() and read it
                            stepsRemaining = read((byte)(1 + i * 4)) * 256;
                            //Take the lower, 8-bit segment of steps from sensor() and read it
                            stepsRemaining += read((byte)(i * 4));

                            //"Attacking" lower byte
                            read((byte)(2 + i * 4));

                            //Take the higher, 9th, bit of steps from sensor() and read it
                            stepsRemaining = read((byte)(1 + i * 4)) * 256;
                            //Take the lower, 8-bit segment of steps from sensor() and read it
                            stepsRemaining += read((byte)(i * 4));
                        }

                        //We'll receive zero if we restart workflow (new) or after stop.
                        if (stepsRemaining != 0)
                        {
                            // The counter holds the steps still to go, not the steps done. For
                            // example, 400 remaining at 200 steps/mm is 2 mm short of LastTarget.
                            millimetresRemaining = stepsRemaining / stepsPerMilliMeter;

                            if (Motors[i].RunningUp) //КОСТЫЛЬ! Для "вверх" мы не сразу находим фактическую позицию на основании таргета.
                                {
                                    // Going up, position = LastTarget - remaining. With LastTarget
                                    // 10 and 2 mm remaining, that shows 8.
                                    Motors[i].ActualPosition = Motors[i].LastTarget - millimetresRemaining;
                                }
                                else Motors[i].ActualPosition = Motors[i].LastTarget + millimetresRemaining;

                            // Delta axes display position relative to ZeroPosition. ActualPosition
                            // itself stays absolute.
                            if (!Motors[i].Delta) Motors[i].Position.Text = Motors[i].ActualPosition.ToString("####0.000");

                            else Motors[i].Position.Text = (Motors[i].ActualPosition - Motors[i].ZeroPosition).ToString("####0.000");

                            // Progress is the position as a percentage of the range span, clamped
                            // to 0..100. For example, position 25 in a span of 100 gives 25.
                            // Anything rounding to 100 or more shows 100.
                            if ((int)System.Math.Round(Motors[i].ActualPosition / (Motors[i].MaxRange - Motors[i].MinRange) * 100) < 100 && (int)System.Math.Round(Motors[i].ActualPosition / (Motors[i].MaxRange - Motors[i].MinRange) * 100) > 0) Motors[i].Progress = (int)System.Math.Round(Motors[i].ActualPosition / (Motors[i].MaxRange - Motors[i].MinRange) * 100);

                            else if ((int)System.Math.Round(Motors[i].ActualPosition / (Motors[i].MaxRange - Motors[i].MinRange) * 100) <= 0) Motors[i].Progress = 0;

                            else Motors[i].Progress = 100;

                            Motors[i].ProgressStop.Width = Motors[i].Comment.Width * Motors[i].Progress / 100;
                        }
                        else
                        {
                            // The axis is stopped first, so the scan below sees it as not running.
                            stop(i);

                            bool anyRunning = false;
                            for (int j = 0; j < axesCount; j++)
                            {
                                if (Motors[j].Running) anyRunning = true;
                            }


                            //If all motors are stopped, change disable redundant buttons.
                            if (!anyRunning)
                            {
                                runButton.Image = play;
                                // The timer is stopped only once no axis is running. Otherwise the
                                // other axes would stop being polled.
                                timer.Stop();

                            }

                            // At completion the position snaps to LastTarget instead of the last
                            // counter-derived value.
                            Motors[i].ActualPosition = Motors[i].LastTarget;

                            if (!Motors[i].Delta)
                            {
                                Motors[i].Position.Text = Motors[i].LastTarget.ToString("####0.000");
                            }
                            else
                            {
                                Motors[i].Position.Text = (Motors[i].LastTarget - Motors[i].ZeroPosition).ToString("####0.000");
                            }


                            if ((int)System.Math.Round(Motors[i].ActualPosition / (Motors[i].MaxRange - Motors[i].MinRange) * 100) < 100 && (int)System.Math.Round(Motors[i].ActualPosition / (Motors[i].MaxRange - Motors[i].MinRange) * 100) > 0) Motors[i].Progress = (int)System.Math.Round(Motors[i].ActualPosition / (Motors[i].MaxRange - Motors[i].MinRange) * 100);

                            else if ((int)System.Math.Round(Motors[i].ActualPosition / (Motors[i].MaxRange - Motors[i].MinRange) * 100) <= 0) Motors[i].Progress = 0;

                            else Motors[i].Progress = 100;
                            Motors[i].ProgressStop.Width = Motors[i].Comment.Width * Motors[i].Progress / 100;
                            // Red marks an axis whose move has ended.
                            Motors[i].ProgressStop.BackColor = Color.Red;

                            // The target is reset to where the axis ended up, so a following move
                            // starts from there.
                            Motors[i].Target.Text = Motors[i].ActualPosition.ToString("####0.000");
                        }
                    }

                }
            }
        }

        private void stopButton_Click(object sender, EventArgs e)
        {
            stop(true);
        }

        private void SaveDatabase(object sender, System.EventArgs e)
        {
            SaveDatabase();
        }

        private void SaveAsDatabase(object sender, System.EventArgs e)
        {
            SaveAsDatabase();
        }

        private void targetAll_TextChanged(object sender, System.EventArgs e)
        {
            TextBox txtbox = (TextBox)sender;
            int motorNumber = 0;

            //If called not by mouse click, but by code, parse motor number.
            if (txtbox.Name.Length < 8)
            {
                motorNumber = Convert.ToInt32(txtbox.Name.Substring(6)) - 1;
            }

            try
            {
                if (Convert.ToDouble(txtbox.Text) > MaxTarget)
                {
                    // The value is tested against MaxTarget but replaced with the motor's
                    // MaxRange. The low bound works the same way with MinTarget and MinRange.
                    txtbox.Text = Motors[motorNumber].MaxRange.ToString("####0.000");
                }

                if (Convert.ToDouble(txtbox.Text) < MinTarget)
                {
                    txtbox.Text = Motors[motorNumber].MinRange.ToString("####0.000");
                }
            }
            catch (FormatException ex)
            {
                // Text that cannot be parsed is replaced with MaxTarget. Setting Text fires this
                // handler again with the new value.
                txtbox.Text = MaxTarget.ToString("####0.000");
            }

            //If "Check" key is binded to motor, than target will be changed too.
            for (int i = 0; i < axesCount; i++)
            {
                // The value is copied into every checked axis, which can retrigger those boxes'
                // own handlers.
                if (Motors[i].Check.Checked) Motors[i].Target.Text = txtbox.Text;
            }
        }

        private void stepsAll_TextChanged(object sender, System.EventArgs e)
        {
            TextBox txtbox = (TextBox)sender;
            try
            {
                //check if new entered value exceeds the overall range. //КОСТЫЛЬ
                if (Convert.ToDouble(txtbox.Text) > MaxSteps)
                {
                    txtbox.Text = MaxSteps.ToString("####0.000");
                }

                if (Convert.ToDouble(txtbox.Text) < MinSteps)
                {
                    txtbox.Text = MinSteps.ToString("####0.000");
                }
            }
            catch (FormatException ex)
            {
                // Unparsable text becomes MaxTarget, which the next TextChanged then clamps to 1.
                txtbox.Text = MaxTarget.ToString("####0.000");
            }


            //If "Check" key is binded to motor, than target will be changed too.
            for (int i = 0; i < axesCount; i++)
            {
                if (Motors[i].Check.Checked) Motors[i].Steps.Text = txtbox.Text;
            }
        }

        private void showHideConnectionMenuToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (ComNames.Visible)
            {
                ComNames.Visible = false;
                PortLabel.Visible = false;
                RefreshButton.Visible = false;
                ComConnect.Visible = false;
                DisconnectButton.Visible = false;
            }
            else
            {
                ComNames.Visible = true;
                PortLabel.Visible = true;
                RefreshButton.Visible = true;
                ComConnect.Visible = true;
                DisconnectButton.Visible = true;
            }
        }

        private void recheckToolStripMenuItem_Click(object sender, EventArgs e)
        {
            CheckConnected();
        }

        private void NANCSY_ResizeEnd(object sender, EventArgs e)
        {
            // Only the first four axes are redrawn on resize.
            for (int i = 0; i < 4; i++)
            {
                Motors[i].ProgressStop.Width = Motors[i].Comment.Width * Motors[i].Progress / 100;
            }
        }

        private void CheckConnected()
        {
            // The list is rebuilt from scratch, so boards that have disappeared drop out.
            connectedDevices.Clear();


            //Ищем подключённые слейвы
            for (byte j = 0; j < 16; j++)
            {
                //Записываем id слейва, которому будем слать посылки с настройками
                write(IDAddress, j);

                //Проверяем, принимает ли слэйв посылки
                write(3, multiplier);

                // A device whose register 3 really holds 0xFF would also be treated as absent.
                if (read(3) != 0xFF)
                {
                    connectedDevices.Add(j);
                }
            }
        }

        private void SlowWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            long[] lastTick = new long[8];
            double stepsDue;
            int[] lastSteps = new int[8];

            double[] MMAlreadyTravelled = new double[8];
            double speed = 0;
            // Steps per mm divided by 1000 is the number of steps per millisecond at a speed of 1.
            double spms = stepsPerMilliMeter / 1000.0;

            double stepsTravelledByEngine = 0;
            bool run;

            do
            {
                // While paused this loop spins, and every axis is flagged to reset its pacing so
                // timing restarts from the current position after resuming.
                while (pauseWorker)
                {
                    for (int j = 0; j < 8; j++) Motors[j].WorkerReset = true;
                }
                // run is recomputed on every pass. The loop ends once no axis is SlowRunning or
                // cancellation is requested.
                run = false;


                // Each pass reads the axis rows and talks to the boards on the UI thread, between
                // the timer's and the buttons' own transfers.
                this.Invoke(new MethodInvoker(() =>
                {
                    for (int motornumber = 0; motornumber < 8; motornumber++)
                    {
                        //If at least one engine is running, keep looping.
                        if (Motors[motornumber].SlowRunning) run = true;

                        // Pacing applies only to checked axes that still have a distance to cover (or
                        // a held button), whose speed is below MinVelocity or being edited, and that
                        // are not taking up backlash.
                        if (Motors[motornumber].Check.Checked && (Convert.ToDouble(Motors[motornumber].Target.Text) != Convert.ToDouble(Motors[motornumber].Position.Text) || continousMouseDown) && (Convert.ToDouble(Motors[motornumber].Velocity.Text) < MinVelocity || Motors[motornumber].VelocityTextUpdate) && !Motors[motornumber].BacklashRun)
                        {
                            if (Motors[motornumber].WorkerReset || lastTick[motornumber] == 0)
                            {
                                // The first pass or a reset takes a new time origin and starts
                                // counting from the displayed position.
                                lastTick[motornumber] = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                                lastSteps[motornumber] = 0;
                                Motors[motornumber].WorkerReset = false;
                                MMAlreadyTravelled[motornumber] = Convert.ToDouble(Motors[motornumber].Position.Text);
                            }

                            // While the velocity text is being edited, the previous speed is kept.
                            if (!Motors[motornumber].VelocityTextUpdate) speed = Convert.ToDouble(Motors[motornumber].Velocity.Text);

                            // Steps due = elapsed ms * spms * speed. For example, 200 steps/mm, speed
                            // 0.5 and 1000 ms give 100 steps.
                            stepsDue = (int)System.Math.Round((DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond - lastTick[motornumber]) / (1 / (spms * speed)));

                            if (stepsDue > lastSteps[motornumber])
                            {
                                if (motornumber > 3)
                                {
                                    write(IDAddress, (byte)connectedDevices[0]);
                                    // Only the steps gained since the last pass are sent, with a zero
                                    // high byte, so each increment must stay below 256.
                                    write((byte)((motornumber - 4) * 4), (byte)(stepsDue - lastSteps[motornumber]));
                                    write((byte)(1 + (motornumber - 4) * 4), 0x00);
                                    // The direction register takes 2 or 3 plus the multiplier,
                                    // depending on LastDirection.
                                    if (Motors[motornumber].LastDirection) write((byte)(3 + (motornumber - 4) * 4), (byte)(2 + multiplier));
                                    else write((byte)(3 + (motornumber - 4) * 4), (byte)(3 + multiplier));
                                }
                                else
                                {
                                    write(IDAddress, Master);

                                    write((byte)(motornumber * 4), (byte)(stepsDue - lastSteps[motornumber]));
                                    write((byte)(1 + motornumber * 4), 0x00);

                                    if (Motors[motornumber].LastDirection) write((byte)(3 + motornumber * 4), (byte)(2 + multiplier));
                                    else write((byte)(3 + motornumber * 4), (byte)(3 + multiplier));
                                }
                                lastSteps[motornumber] = (int)stepsDue;

                                // Steps are scaled back to thousandths of a mm. For example, 100 steps
                                // / 0.2 = 500, and /1000 below gives 0.5 mm.
                                stepsTravelledByEngine = (int)System.Math.Round(lastSteps[motornumber] / spms);

                                if (MMAlreadyTravelled[motornumber] + (stepsTravelledByEngine / 1000) != Convert.ToDouble(Motors[motornumber].Position.Text))
                                {
                                    // LastDirection true moves the position down here, the opposite
                                    // sense from the button handlers' up path.
                                    if (Motors[motornumber].LastDirection) Motors[motornumber].ActualPosition = MMAlreadyTravelled[motornumber] - (stepsTravelledByEngine / 1000);

                                    else Motors[motornumber].ActualPosition = MMAlreadyTravelled[motornumber] + (stepsTravelledByEngine / 1000);

                                    if (!Motors[motornumber].Delta)
                                    {
                                        Motors[motornumber].Position.Text = Motors[motornumber].ActualPosition.ToString("####0.000");
                                    }
                                    else
                                    {
                                        Motors[motornumber].Position.Text = (Motors[motornumber].ActualPosition - Motors[motornumber].ZeroPosition).ToString("####0.000");
                                    }
                                }
                            }
                        }
                        else if (!Motors[motornumber].BacklashRun)
                        {
                            // Axes left out of pacing are marked idle unless they are taking up
                            // backlash.
                            Motors[motornumber].SlowRunning = false;
                        }
                    }
                }));
            } while (!slowWorker.CancellationPending & run);
        }


        private void SlowWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
