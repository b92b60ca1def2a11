/*
 * Main window of a Windows Forms program that drives up to eight motor axes through a serial link,
 * one row of controls per axis. On load it wraps each row in a Motor object, reads settings from
 * userSettings, derives the slowest usable velocity, loads the axes CSV, then tries each listed
 * serial port until one answers a handshake. Every exchange with the device follows one byte
 * protocol: send address plus a read or write flag, expect MarkByte back, then send the data byte
 * and read the reply. The write and read methods share the communicating flag so that one exchange
 * does not start in the middle of another. Once a device answers, Onconnect sends the prescaler
 * and per-axis speed dividers, starts the timers and asks the user for the current positions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SerCom;
using Timer = System.Windows.Forms.Timer;

namespace NANCSY
{
    public partial class NANCSY : Form
    {
        /// <summary>
        /// Replaced by a new instance on every connection attempt in TryConnect and TryAllConnect,
        /// so it stays null until the first attempt.
        /// </summary>
        private SerComIF Com = null; // communication object
        /// <summary>
        /// Set when the serial port opens; write and read do nothing and return false or 0 while it
        /// is false.
        /// </summary>
        private bool Connected = false;
        public int axesCount = 2;

        private Timer timer;
        private Timer[] Timers;

        private Image play = Properties.Resources.play;
        private Image loading = Properties.Resources.loading;
        private Image on = Properties.Resources.On100;
        private Image off = Properties.Resources.Off100;
        private bool slowRunning = false;

        /// <summary>
        /// Overwritten from the "prescaler" setting on load. It is sent to PrescalerAddress on
        /// connect and appears as (prescaler + 1) in every velocity-to-divider formula.
        /// </summary>
        private byte prescaler = 80; //default 
        private byte multiplier = 104; //default adjust with load .ini
        private bool powered = false;

        private const double MaxSteps = 1;
        private const double MaxTarget = 500;
        private const double MinSteps = 0;
        private const double MinTarget = -100;

        private String csvPath = "axesConfig.csv";

        /// <summary>
        /// Every key read in NANCSY_Load must be present here, or the indexer throws
        /// KeyNotFoundException during load.
        /// </summary>
        Dictionary<string, string> userSettings = new Dictionary<string, string>();
        /// <summary>
        /// Both values are replaced on load: maxVelocity from settings, MinVelocity computed from
        /// Clock, prescaler and stepsPerMilliMeter.
        /// </summary>
        private double maxVelocity = 0.2;
        private double MinVelocity = 0.02;
        private int stepsPerMilliMeter = 1000;

        private bool saved = false;
        private string filename = "";

        /// <summary>
        /// True only after the device echoed the handshake write, not merely when the port opened.
        /// TryAllConnect keeps trying ports while it is false.
        /// </summary>
        bool deviceConnected = false;

        /// <summary>
        /// Onconnect walks this list after CheckConnected and selects each entry by writing its
        /// number to IDAddress.
        /// </summary>
        private List<int> connectedDevices = new List<int>();

        /// <summary>
        /// Eight slots, one per row of controls, filled in NANCSY_Load. Some loops cover all eight,
        /// while others stop at axesCount.
        /// </summary>
        private Motor[] Motors = new Motor[8];

        private List<string[]> axesConfig = new List<string[]>();

        private int maximumAxes;

        BackgroundWorker slowWorker = new BackgroundWorker();

        /// <summary>
        /// True while a command exchange is under way. write polls it before starting, and read
        /// sets it without checking it.
        /// </summary>
        bool communicating = false;

        bool continousMouseDown = false;

        double backlashSpeed = 0.1;

        /// <summary>
        /// A command byte is the register address plus one of these flags: bit 7 for write, bit 6
        /// for read. Addresses stay in the low six bits (IDAddress is the highest), so the addition
        /// never carries into a flag. For example, writing to PrescalerAddress (62) sends 62 + 128
        /// = 190.
        /// </summary>
        private const byte WriteCommand = 0b10000000;
        private const byte ReadCommand = 0b01000000;
        /// <summary>
        /// The acknowledgement the device returns after a command byte. Any other reply means the
        /// command was not accepted.
        /// </summary>
        private const byte MarkByte = 0b10100101;

        /// <summary>
        /// Writing Master to this address is the connection handshake. Writing a device number to
        /// it selects that device for the register accesses that follow.
        /// </summary>
        private const byte IDAddress = 0b00111111;
        private const byte PrescalerAddress = 0b00111110;

        private const byte Master = 0b00001111;
        private byte RedLedOff = 0b00010000;
        private byte YellowLedOff = 0b00100000;
        private byte slaveWriteAccess = 0b01000000;
        private byte slaveReadAccess = 0b10000000;

        /// <summary>
        /// Clock and PulsePerCycle are the fixed terms in divider = round(Clock / (velocity *
        /// (prescaler + 1) * stepsPerMilliMeter * PulsePerCycle)) - 1.
        /// </summary>
        private const Int32 Clock = 5000000;
        private const Int32 PulsePerCycle = 16;
        private const byte AllAxes = 0b00001000;

        private bool pauseWorker = false;

        private Panel panel1;
        private Button SaveAsButton;
        private Button notesButton;
        private Button SaveButton;
        private Button SetPositionButton;
        private Panel panel2;
        private Button MoveUpContinuous;
        private Button stopButton;
        private Button MoveDownContinuous;
        private Button runButton;
        private Panel panel4;
        private Panel panel5;
        private Label label1;
        private Panel panel6;
        private Button moveDownAll;
        private Button moveUpAll;
        private Panel panel7;
        private Label label2;
        private Panel panel9;
        private Label label4;
        private Panel panel8;
        private Label label3;
        private Panel panel3;
        private Panel panel10;
        private Label label5;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel statusLabel1;
        private TableLayoutPanel tableLayoutPanel1;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem fileToolStripMenuItem;
        private ToolStripMenuItem reconnectToolStripMenuItem;
        private ToolStripMenuItem exitToolStripMenuItem;
        private ToolStripMenuItem axesToolStripMenuItem;
        private ToolStripMenuItem axes1ToolStripMenuItem;
        private ToolStripMenuItem axes2ToolStripMenuItem;
        private ToolStripMenuItem axes3ToolStripMenuItem;
        private ToolStripMenuItem axes4ToolStripMenuItem;
        private ToolStripMenuItem customToolStripMenuItem;
        private ToolTip runTip1;
        private TextBox stepsAll;
        private Button stepsDownAll;
        private Button stepsUpAll;
        private TextBox targetAll;
        private Button targetDownAll;
        private Button targetUpAll;
        private TextBox velocityAll;
        private Button velocityDownAll;
        private Button velocityUpAll;
        private Label name1;
        private Button moveUp1;
        private Button moveDown1;
        private TextBox steps1;
        private Button stepsDown1;
        private Button stepsUp1;
        private Button targetDown1;
        private Button targetUp1;
        private TextBox target1;
        private Button velocityDown1;
        private Button VelocityUp1;
        private TextBox velocity1;
        private TextBox position1;
        private Button delta1;
        private Button zero1;
        private Button delta2;
        private Button zero2;
        private TextBox position2;
        private Button targetDown2;
        private Button targetUp2;
        private TextBox target2;
        private Button velocityDown2;
        private Button VelocityUp2;
        private TextBox velocity2;
        private Button stepsDown2;
        private Button stepsUp2;
        private TextBox steps2;
        private Button moveDown2;
        private Button moveUp2;
        private Label name2;
        private Panel ProgressPanel11;
        private Panel ProgressPanel12;
        private TextBox comment2;
        private BigCheckBox bigCheckBox1;
        private BigCheckBox bigCheckBox2;
        private BigCheckBox allCheckBox;
        private Panel ProgressPanel14;
        private TextBox comment4;
        private BigCheckBox bigCheckBox4;
        private Button delta4;
        private Button zero4;
        private TextBox steps4;
        private Button stepsDown4;
        private Button stepsUp4;
        private TextBox velocity4;
        private Button velocityDown4;
        private Button VelocityUp4;
        private TextBox target4;
        private Button targetDown4;
        private Button targetUp4;
        private TextBox position4;
        private Button moveDown4;
        private Button moveUp4;
        private Label name4;
        private Panel ProgressPanel13;
        private TextBox comment3;
        private BigCheckBox bigCheckBox3;
        private Button delta3;
        private Button zero3;
        private TextBox velocity3;
        private Button stepsDown3;
        private Button stepsUp3;
        private TextBox steps3;
        private Button targetDown3;
        private Button VelocityUp3;
        private TextBox target3;
        private Button velocityDown3;
        private Button targetUp3;
        private TextBox position3;
        private Button moveDown3;
        private Button moveUp3;
        private Label name3;
        private Button DisconnectButton;
        private Button RefreshButton;
        private Label PortLabel;
        private Button ComConnect;
        private ComboBox ComNames;
        private ToolStripStatusLabel statusLabel2;
        private ToolStripMenuItem cSVToolStripMenuItem;
        private ToolStripMenuItem saveToolStripMenuItem;
        private ToolStripMenuItem saveAsToolStripMenuItem;
        private ToolStripMenuItem loadToolStripMenuItem;
        private Panel progressStop1;
        private Panel progressStop4;
        private Panel progressStop3;
        private Panel progressStop2;
        private ToolStripMenuItem showHideConnectionMenuToolStripMenuItem;
        private Panel ProgressPanel2;
        private Panel ProgressPanel4;
        private Panel ProgressPanel3;
        private Panel ProgressPanel1;
        private ToolStripMenuItem openToolStripMenuItem;
        private ToolStripMenuItem recheckToolStripMenuItem;
        private TextBox comment1;
        private Panel ProgressPanel18;
        private Panel progressStop8;
        private TextBox comment8;
        private Panel panel22;
        private Button delta8;
        private Button zero8;
        private TextBox position8;
        private Button targetDown8;
        private Button targetUp8;
        private TextBox target8;
        private Button velocityDown8;
        private Button VelocityUp8;
        private TextBox velocity8;
        private Button stepsDown8;
        private Button stepsUp8;
        private TextBox steps8;
        private Button moveDown8;
        private Button moveUp8;
        private Label name8;
        private BigCheckBox bigCheckBox8;
        private Panel ProgressPanel17;
        private Panel progressStop7;
        private TextBox comment7;
        private Panel panel19;
        private Button delta7;
        private Button zero7;
        private TextBox position7;
        private Button targetDown7;
        private Button targetUp7;
        private TextBox target7;
        private Button velocityDown7;
        private Button VelocityUp7;
        private TextBox velocity7;
        private Button stepsDown7;
        private Button stepsUp7;
        private TextBox steps7;
        private Button moveDown7;
        private Button moveUp7;
        private Label name7;
        private BigCheckBox bigCheckBox7;
        private Panel ProgressPanel16;
        private Panel progressStop6;
        private TextBox comment6;
        private Panel panel16;
        private Button delta6;
        private Button zero6;
        private TextBox position6;
        private Button targetDown6;
        private Button targetUp6;
        private TextBox target6;
        private Button velocityDown6;
        private Button VelocityUp6;
        private TextBox velocity6;
        private Button stepsDown6;
        private Button stepsUp6;
        private TextBox steps6;
        private Button moveDown6;
        private Button moveUp6;
        private Label name6;
        private BigCheckBox bigCheckBox6;
        private Panel ProgressPanel15;
        private Panel progressStop5;
        private TextBox comment5;
        private Panel panel13;
        private Button delta5;
        private Button zero5;
        private TextBox position5;
        private Button targetDown5;
        private Button targetUp5;
        private TextBox target5;
        private Button velocityDown5;
        private Button VelocityUp5;
        private TextBox velocity5;
        private Button stepsDown5;
        private Button stepsUp5;
        private TextBox steps5;
        private Button moveDown5;
        private Button moveUp5;
        private Label name5;
        private BigCheckBox bigCheckBox5;
        /// <summary>
        /// The nine text timers are gathered into the Timers array in NANCSY_Load in this order,
        /// with textTimerAll last at index 8.
        /// </summary>
        private Timer textTimer0;
        private Timer textTimer1;
        private Timer textTimer2;
        private Timer textTimer3;
        private Timer textTimer4;
        private Timer textTimer5;
        private Timer textTimer6;
        private Timer textTimer7;
        private Timer textTimerAll;

        private IContainer components = null;

        /// <summary>
        /// Builds the designer controls and hooks the background worker's work and completion
        /// handlers. The worker is marked as cancellable.
        /// </summary>
        public NANCSY()
        {
            InitializeComponent();

            slowWorker.WorkerSupportsCancellation = true;
            slowWorker.DoWork += new DoWorkEventHandler(SlowWorker_DoWork);
            slowWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(SlowWorker_RunWorkerCompleted);

         

        }

        
        /// <summary>
        /// Rebuilds the port list from SerialPort.GetPortNames and shows the first port. With no
        /// ports, Items[0] throws and the empty catch leaves the box empty.
        /// </summary>
        private void ShowComs()
        {
            ComNames.Items.Clear();
            foreach (string str in SerialPort.GetPortNames())
                ComNames.Items.Add(str);
            try
            {
                ComNames.Text = (string)ComNames.Items[0];
            }
            catch { }
        }

        private void Refresh(object sender, EventArgs e)
        {
            ShowComs();
        }

        /// <summary>
        /// Only opens the port named in the combo box at 500000 baud and reports the result in the
        /// status bar. It does no device handshake; the callers do that. It returns false when
        /// nothing is selected or the open fails.
        /// </summary>
        private bool Connect()
        {
            if (ComNames.SelectedIndex == -1)
            {
                statusLabel1.Text = "Connect with PORT ?" + ComNames.Text;
                return false;
            }
            else if (Com.OpenPort(ComNames.Text, 500000))
            {
                statusLabel1.Text = "Connected to " + ComNames.Text;
                return true;
            }
            else
            {
                statusLabel1.Text = "Error connecting to " + ComNames.Text;
                return false;
            }
        }

        private void ComConnect_Click(object sender, EventArgs e)
        {
            TryConnect();
        }

        private void Disconnect_Click(object sender, EventArgs e)
        {
            Disconnect();
        }

        /// <summary>
        /// Connects to the port chosen in the combo box. The device counts as present only if
        /// write(IDAddress, Master) is echoed; otherwise the port is closed again through
        /// Disconnect.
        /// </summary>
        private void TryConnect()
        {
            statusLabel1.Text = "Connecting with " + ComNames.Text + " wait...";
            // Lets the status label repaint before the open and handshake block the UI thread.
            Application.DoEvents();

            // Closes any port left open by an earlier attempt before the port object is replaced.
            if (Connected) // anyway - disconnect first 
            {
                Com.ClosePort();
            }
            Com = new SerComIF();
            Connected = Connect();

            if (Connected)
            {
                if (write(IDAddress, Master))
                {
                    deviceConnected = true;
                    Onconnect();
                    axesCountChange();
                }
                else
                {
                    Disconnect();
                }
            }
        }

        /// <summary>
        /// Walks the port list from the first entry, and i advances only when a port fails to open
        /// or fails the handshake. Example with ports COM3 and COM4: COM3 fails to open, so i
        /// becomes 1; COM4 echoes the handshake, so deviceConnected ends the loop and COM4 stays in
        /// the combo box. If deviceConnected is already true on entry, nothing is tried, which is
        /// why reconnect calls Disconnect first.
        /// </summary>
        private void TryAllConnect()
        {
            //Try to connect to all ComPorts. If connected setting comboBox to the right port.
            int i = 0;

            while (!deviceConnected)
            {

                if (i >= ComNames.Items.Count)
                    break;

                if (Connected) // anyway - disconnect first 
                {
                    Com.ClosePort();
                }
                Com = new SerComIF();
                ComNames.Text = (string)ComNames.Items[i];

                Connected = Connect();

                if (Connected)
                {
                    if (write(IDAddress, Master))
                    {
                        deviceConnected = true;
                        // Here the table is resized before Onconnect runs, whereas TryConnect
                        // calls the same two methods in the opposite order.
                        axesCountChange();
                        Onconnect();
                    }
                    else
                    {
                        i += 1;
                        Disconnect();
                    }
                }
                else
                    i += 1;
            }
        }

        /// <summary>
        /// Clearing both flags makes every later write or read return at once until a new
        /// connection succeeds.
        /// </summary>
        private void Disconnect()
        {
            // With no port listed at the start, no port object was ever made.
            if (Com != null) Com.ClosePort();
            Connected = false;
            deviceConnected = false;
            statusLabel1.Text = "Disconnected";
        }

        /// <summary>
        /// Writes one register. It sends address + WriteCommand and expects MarkByte, resending the
        /// command once if needed. It then sends the data and expects the same byte echoed back. It
        /// returns true only when the echo matches. For example, the handshake write(IDAddress,
        /// Master) sends 63 + 128 = 191, then 15, and needs 15 back.
        /// </summary>
        private bool write(byte address, byte data)
        {
            int i = 0;
            if (Connected)
            {
                // Waits at most about 50 ms, polling every 1 ms, for another exchange to finish.
                // After that it goes ahead regardless.
                while (communicating && i < 50)
                {
                    Thread.Sleep(1);
                    i++;
                }
                communicating = true;
                Com.WriteByte((byte)(address + WriteCommand));

                byte receivedData;
                bool favail;
                Com.ReadByte(out receivedData, out favail);
                if (receivedData != MarkByte)
                {
                    Com.WriteByte((byte)(address + WriteCommand));
                    Com.ReadByte(out receivedData, out favail);
                    if (receivedData != MarkByte)
                    {
                        communicating = false;
                        return false;
                    }
                }
                Com.WriteByte(data);
                Com.ReadByte(out receivedData, out favail);
                if (receivedData != data)
                {
                    // A failed echo puts both bytes in the second status label; the caller only
                    // sees false.
                    statusLabel2.Text = "rcv data != data" + receivedData.ToString() + "!=" + data.ToString();
                    communicating = false;
                    return false;
                }

                communicating = false;
                return true;

            }
            else
            {
                communicating = false;
                return false;
            }
        }

        /// <summary>
        /// Reads one register by sending address + ReadCommand, for example register 6 gives 70. It
        /// checks for MarkByte with one resend, but a missing mark is only reported in the status
        /// bar and the read continues.
        /// </summary>
        private byte read(byte address) //slave only
        {
            if (Connected)
            {
                communicating = true;
                Com.WriteByte((byte)(address + ReadCommand));
                byte receivedData;
                bool favail;
                Com.ReadByte(out receivedData, out favail);
                if (receivedData != MarkByte)
                {
                    Com.WriteByte((byte)(address + ReadCommand));
                    Com.ReadByte(out receivedData, out favail);
                    if (receivedData != MarkByte)
                    {
                        statusLabel2.Text = "malfunction - mark byte";
                    }
                }

                // The device returns the register value while the filler 0 byte is clocked out.
                // When not connected the method returns 0, which callers cannot tell apart from a
                // real zero.
                Com.WriteByte(0); //send 0 and read actual byte.
                Com.ReadByte(out receivedData, out favail);
                communicating = false;
                return receivedData;
            }
            else
            {
                communicating = false;
                return 0;
            }
        }

        /// <summary>
        /// Order matters here. The Motor objects must exist before the settings fill in their
        /// LastDirection, and the port list must be filled before TryAllConnect walks it. Each
        /// Motor constructor parses its row's position and target text, so those designer texts
        /// must be numeric or load throws FormatException.
        /// </summary>
        private void NANCSY_Load(object sender, EventArgs e)
        {
            Motors[0] = new Motor(bigCheckBox1, moveUp1, moveDown1, name1, steps1, velocity1, target1, position1, 0, 0, 50, Convert.ToDouble(position1.Text), Convert.ToDouble(target1.Text), false, Convert.ToDouble(position1.Text), progressStop1, false, false, false, false, false, false, true, comment1,0,false,false,false);
            Motors[1] = new Motor(bigCheckBox2, moveUp2, moveDown2, name2, steps2, velocity2, target2, position2, 0, 0, 50, Convert.ToDouble(position2.Text), Convert.ToDouble(target2.Text), false, Convert.ToDouble(position2.Text), progressStop2, false, false, false, false, false, false, true, comment2,0,false,false,false);
            Motors[2] = new Motor(bigCheckBox3, moveUp3, moveDown3, name3, steps3, velocity3, target3, position3, 0, 0, 50, Convert.ToDouble(position3.Text), Convert.ToDouble(target3.Text), false, Convert.ToDouble(position3.Text), progressStop3, false, false, false, false, false, false, true, comment3,0,false,false,false);
            Motors[3] = new Motor(bigCheckBox4, moveUp4, moveDown4, name4, steps4, velocity4, target4, position4, 0, 0, 50, Convert.ToDouble(position4.Text), Convert.ToDouble(target4.Text), false, Convert.ToDouble(position4.Text), progressStop4, false, false, false, false, false, false, true, comment4,0,false,false,false);
            Motors[4] = new Motor(bigCheckBox5, moveUp5, moveDown5, name5, steps5, velocity5, target5, position5, 0, 0, 50, Convert.ToDouble(position5.Text), Convert.ToDouble(target5.Text), false, Convert.ToDouble(position5.Text), progressStop5, false, false, false, false, false, false, true, comment5,0,false,false,false);
            Motors[5] = new Motor(bigCheckBox6, moveUp6, moveDown6, name6, steps6, velocity6, target6, position6, 0, 0, 50, Convert.ToDouble(position6.Text), Convert.ToDouble(target6.Text), false, Convert.ToDouble(position6.Text), progressStop6, false, false, false, false, false, false, true, comment6,0,false,false,false);
            Motors[6] = new Motor(bigCheckBox7, moveUp7, moveDown7, name7, steps7, velocity7, target7, position7, 0, 0, 50, Convert.ToDouble(position7.Text), Convert.ToDouble(target7.Text), false, Convert.ToDouble(position7.Text), progressStop7, false, false, false, false, false, false, true, comment7,0,false,false,false);
            Motors[7] = new Motor(bigCheckBox8, moveUp8, moveDown8, name8, steps8, velocity8, target8, position8, 0, 0, 50, Convert.ToDouble(position8.Text), Convert.ToDouble(target8.Text), false, Convert.ToDouble(position8.Text), progressStop8, false, false, false, false, false, false, true, comment8,0,false,false,false);
            Timers = new[] { textTimer0, textTimer1, textTimer2, textTimer3, textTimer4, textTimer5, textTimer6, textTimer7 ,textTimerAll};
            GetIni();

            // Each setting is converted without a fallback, so a missing key or a non-numeric
            // value stops the load with an exception.
            multiplier = Convert.ToByte(userSettings["multiplier"]);

            axesCount = Convert.ToInt16(userSettings["axesCount"]);
            maximumAxes = Convert.ToInt16(userSettings["maximumAxes"]);
            csvPath = userSettings["csvPath"];

            maxVelocity = Convert.ToDouble(userSettings["maxVelocity"]);
            stepsPerMilliMeter = Convert.ToInt16(userSettings["stepsPerMilliMeter"]);
            prescaler = Convert.ToByte(userSettings["prescaler"]);

            // calculate Minvelocity
            MinVelocity = Math.Round((double)Clock / (((255) * (prescaler + 1) * stepsPerMilliMeter) * PulsePerCycle),3);
            // Rounding can land just below the true minimum. With 0.015 the divider comes out as
            // round(257.2) - 1 = 256, which exceeds 255, so MinVelocity becomes 0.016, giving 240.
            if (255 < (int)Math.Round(Clock / (MinVelocity * (prescaler + 1) * stepsPerMilliMeter * PulsePerCycle)) - 1)
                MinVelocity += 0.001;

            // Reads only the keys LastDirection1 to LastDirection4, which go to Motors[0] to
            // Motors[3]. Any value other than "up" counts as down, and motors 5 to 8 keep their
            // constructor value.
            for (int i = 1; i < 5; i++)
            {
                if (userSettings["LastDirection" + i.ToString()] == "up")
                    Motors[i-1].LastDirection = true;
                else
                    Motors[i-1].LastDirection = false;
            }
           
            ShowComs();
            //check if csv file is open by other program
            try
            {
                // On an IOException, such as a file held open by another program, loading falls
                // back to the default path, then warns either way. Other exception types are not
                // caught here.
                GetDatabase();
            }
            catch (IOException)
            {
                try
                {
                    csvPath = "axesConfig.csv";
                    GetDatabase();
                    MessageBox.Show("CSV file is being used by another program. Loading default csv", "CSV file is locked", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                catch (IOException)
                {
                    MessageBox.Show("CSV file is being used by another program. Please close CSV file and try again.", "CSV file is locked", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            // Runs after the CSV is loaded, because a successful connection goes on to open the
            // position dialog.
            TryAllConnect();
            stop(false);



        }

        /// <summary>
        /// Only called after a successful handshake. It sends the prescaler first, because the
        /// speed dividers written below are computed with it.
        /// </summary>
        private void Onconnect()
        {
            write(PrescalerAddress, prescaler);

            //ask for connected devices
            CheckConnected();
            // Selects each listed device in turn through IDAddress. The four dividers are taken
            // from Motors[0] to Motors[3] whatever the device, so every device gets the same
            // values.
            for (int i = 0; i < connectedDevices.Count(); i++)
            {
                write(IDAddress, (byte)(connectedDevices[i])); //select device for specialized methods
                for (int j = 0; j < 4; j++)
                {
                    read((byte)(2 * j));
                    double velocity = Convert.ToDouble(Motors[j].Velocity.Text);
                    // Example with velocity 0.2, prescaler 80 and 1000 steps/mm: 5,000,000 / (0.2
                    // * 81 * 1000 * 16) = 19.29, which rounds to 19, so the divider is 18. The
                    // byte cast keeps only the low eight bits.
                    int speedDivider = (int)Math.Round(Clock / (velocity*(prescaler+1)* stepsPerMilliMeter * PulsePerCycle)) - 1;
                    // Divider registers sit four apart, starting at 2: axes 0 to 3 use addresses
                    // 2, 6, 10 and 14.
                    write((byte)(2 + j * 4), (byte)speedDivider);
                }
            }
            InitTimer();

            OpenSetPositionForm(true);

        }

        /// <summary>
        /// Only the first axesCount rows follow the master checkbox; hidden rows keep their state.
        /// </summary>
        private void allCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (allCheckBox.Checked)
            {
                for (int i = 0; i < axesCount; i++)
                {
                    Motors[i].Check.Checked = true;
                }
            }
            else
            {
                for (int i = 0; i < axesCount; i++)
                {
                    Motors[i].Check.Checked = false;
                }
            }
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Closing the main window ends the program and raises FormClosed, which saves;
            // Mono's Application.Exit() raises FormClosing only.
            Close();
        }

        /// <summary>
        /// Disconnect must come before TryAllConnect, because it clears deviceConnected and the
        /// search loop only runs while that flag is false.
        /// </summary>
        private void reconnectToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ShowComs();
            Disconnect();
            TryAllConnect();
        }

        private void BacklashSettings(System.Windows.Forms.Control sender)
        {
            int motorNum = Convert.ToInt32( new string(
                       sender.Name.Where(Char.IsDigit).ToArray()))-1;
            BacklashSettings dlg = new BacklashSettings(motorNum);

            DialogResult result = dlg.ShowDialog();
            if (result == DialogResult.Cancel)
            {

            }
            else if (result == DialogResult.OK) //OK - one motor
            {
                Motors[motorNum].Backlash = Convert.ToDouble(dlg.backlash.Text);
                Motors[motorNum].MinRange = Convert.ToDouble(dlg.MinRange.Text);
                Motors[motorNum].MaxRange = Convert.ToDouble(dlg.MaxRange.Text);
            }
            else if (result == DialogResult.Yes) //YES - all selected motors
            {
                for (int i = 0; i < axesCount; i++)
                {
                    if (Motors[i].Check.Checked)
                    {
                        Motors[i].Backlash = Convert.ToDouble(dlg.backlash.Text);
                        Motors[i].MinRange = Convert.ToDouble(dlg.MinRange.Text);
                        Motors[i].MaxRange = Convert.ToDouble(dlg.MaxRange.Text);
                    }
                }
            }
            dlg.Dispose();
        }

        
        /// <summary>
        /// Stops motion before the dialog opens. Afterwards it makes each axis's target equal its
        /// position, so the axes have nothing to move towards. The csv flag is passed straight to
        /// the dialog.
        /// </summary>
        private void OpenSetPositionForm(bool csv)
        {
     
            setPositionForm setPositionWindow = new setPositionForm(axesCount,csv);

            stop(true);

            if (setPositionWindow.ShowDialog(this) == DialogResult.OK)
            {
                // Positions are copied one at a time, so a bad entry leaves the earlier boxes
                // already updated before the warning appears.
                try
                {
                    position1.Text = Convert.ToDouble(setPositionWindow.MotorPosition1.Text).ToString("####0.000");
                    position2.Text = Convert.ToDouble(setPositionWindow.MotorPosition2.Text).ToString("####0.000");
                    position3.Text = Convert.ToDouble(setPositionWindow.MotorPosition3.Text).ToString("####0.000");
                    position4.Text = Convert.ToDouble(setPositionWindow.MotorPosition4.Text).ToString("####0.000");
                    position5.Text = Convert.ToDouble(setPositionWindow.MotorPosition5.Text).ToString("####0.000");
                    position6.Text = Convert.ToDouble(setPositionWindow.MotorPosition6.Text).ToString("####0.000");
                    position7.Text = Convert.ToDouble(setPositionWindow.MotorPosition7.Text).ToString("####0.000");
                    position8.Text = Convert.ToDouble(setPositionWindow.MotorPosition8.Text).ToString("####0.000");
                    
                }
                catch
                {
                    MessageBox.Show("Only numbers are allowed! Click 'Set position' and try again", "Only numbers are allowed!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            setPositionWindow.Dispose();

            // Runs for all eight axes even when the dialog is cancelled, so ActualPosition is
            // re-read from the position boxes either way.
            for (int h = 0; h < 8; h++)
            {
                Motors[h].ActualPosition = Convert.ToDouble(Motors[h].Position.Text);

                // The percentage is position / (MaxRange - MinRange) * 100, clamped to 0..100. For
                // example, position 25 with range 0..50 gives 50.
                int progress = (int)Math.Round(Motors[h].ActualPosition / (Motors[h].MaxRange - Motors[h].MinRange) * 100);
                if (progress < 100 && progress > 0)
                    Motors[h].Progress = progress;
                else if (progress < 100)
                    Motors[h].Progress = 0;
                else
                    Motors[h].Progress = 100;

                // Integer arithmetic: a 300 px comment box at 33% gives 9900 / 100 = 99 px.
                Motors[h].ProgressStop.Width = Motors[h].Comment.Width * Motors[h].Progress / 100;

                Motors[h].Target.Text = Motors[h].ActualPosition.ToString("####0.000");
            }

        }
        private void BacklashSettings(object sender, EventArgs e)
        {
            BacklashSettings((System.Windows.Forms.Control)sender);

        }

        private void notesButton_Click(System.Object sender, System.EventArgs e)
        {
            // Uses Motors[0] as the current mode for all eight rows and switches every row between
            // comment boxes and progress bars together.
            if (Motors[0].ProgressStop.Visible)
            { //ProgressTracker
                for (int h = 0; h < 8; h++)
                {
                    Motors[h].Comment.Visible = true;
                    Motors[h].ProgressStop.Visible = false;
                }
            }
            else
            {
                for (int h = 0; h < 8; h++)
                {
                    Motors[h].Comment.Visible = false;
                    Motors[h].ProgressStop.Visible = true;
                }
            }
            
        }

        /// <summary>
        /// Sizes the table to show axesCount rows: 35 px for the first row and 33 px for each extra
        /// one, so four axes give 35 + 3 * 33 = 134 px.
        /// </summary>
        private void axesCountChange()
        {
            tableLayoutPanel1.Height = 35 + (axesCount-1) * 33;
        }
        private void axes1_click(object sender, EventArgs e)
        {
            axesCount = 1;
            
            axesCountChange();
        }

        private void axes2_click(object sender, EventArgs e)
        {
            axesCount = 2;
            axesCountChange();
        }

        private void axes3_click(object sender, EventArgs e)
        {
            axesCount = 3;
            axesCountChange();
        }

        private void axes4_click(object sender, EventArgs e)
        {
            axesCount = 4;
            axesCountChange();
        }

        /// <summary>
        /// Takes the count from the dialog only on OK, but resizes either way, which has no effect
        /// after a cancel.
        /// </summary>
        private void customToolStripMenuItem_Click(object sender, EventArgs e)
        {
            CustomAxes config = new CustomAxes();
            if (config.ShowDialog(this) == DialogResult.OK)
            {
                axesCount = (int)config.customAxesCount.Value;
            }
            config.Dispose();
            axesCountChange();
        }

        /// <summary>
        /// Steps change by 0.005 per click, and the text is re-formatted with three decimals.
        /// Non-numeric text throws FormatException.
        /// </summary>
        private void StepsUpAll_Click(object sender, EventArgs e)
        {
            stepsAll.Text = (
                 Convert.ToDouble(stepsAll.Text) + 0.005).ToString("####0.000");
        }

        /// <summary>
        /// The step size depends on the current value: at least 0.02 steps by 0.02, at least 0.01
        /// by 0.005, and below that by 0.001. For example, 0.015 goes up to 0.020.
        /// </summary>
        private void velocityUpAll_Click(object sender, EventArgs e)
        {

            if (Convert.ToDouble(velocityAll.Text) >= 0.02)
                velocityAll.Text = (Convert.ToDouble(velocityAll.Text) + 0.02).ToString("####0.000");
            else if (Convert.ToDouble(velocityAll.Text) >= 0.01)
                velocityAll.Text = (Convert.ToDouble(velocityAll.Text) + 0.005).ToString("####0.000");
            else
                velocityAll.Text = (Convert.ToDouble(velocityAll.Text) + 0.001).ToString("####0.000");
        }

        /// <summary>
        /// Targets change by 0.05 per click, re-formatted with three decimals.
        /// </summary>
        private void targetUpAll_Click(object sender, EventArgs e)
        {
                targetAll.Text = (
                    Convert.ToDouble(targetAll.Text) + 0.05).ToString("####0.000");
        }

        private void StepsDownAll_Click(object sender, EventArgs e)
        {
            stepsAll.Text = (
                  Convert.ToDouble(stepsAll.Text) - 0.005).ToString("####0.000");
        }

        /// <summary>
        /// Uses strict comparisons, so an exact boundary takes the finer step going down: 0.020
        /// becomes 0.015, and 0.010 becomes 0.009. This mirrors the up button without overshooting
        /// past a band edge.
        /// </summary>
        private void velocityDownAll_Click(object sender, EventArgs e)
        {

            if (Convert.ToDouble(velocityAll.Text) > 0.02)
                velocityAll.Text = (Convert.ToDouble(velocityAll.Text) - 0.02).ToString("####0.000");
            else if (Convert.ToDouble(velocityAll.Text) > 0.01)
                velocityAll.Text = (Convert.ToDouble(velocityAll.Text) - 0.005).ToString("####0.000");
            else
                velocityAll.Text = (Convert.ToDouble(velocityAll.Text) - 0.001).ToString("####0.000");
        }

        private void targetDownAll_Click(object sender, EventArgs e)
        {

            targetAll.Text = (
                 Convert.ToDouble(targetAll.Text) - 0.05).ToString("####0.000");
        }
    }
}
