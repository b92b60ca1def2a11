using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace NANCSY
{
    public partial class NANCSY
    {
        // Widths of the columns of an axis row, shared by the header and the "all" row:
        // check, name, move up, move down, steps +/-, velocity +/-, target +/-, position, zero, delta.
        private static readonly int[] RowColumns = { 30, 110, 45, 45, 60, 24, 24, 60, 24, 24, 60, 24, 24, 70, 30, 30 };

        private void InitializeComponent()
        {
            components = new Container();
            SuspendLayout();

            menuStrip1 = new MenuStrip { Name = "menuStrip1" };
            fileToolStripMenuItem = NewMenuItem("fileToolStripMenuItem", "File",
                reconnectToolStripMenuItem = NewMenuItem("reconnectToolStripMenuItem", "Reconnect", reconnectToolStripMenuItem_Click),
                showHideConnectionMenuToolStripMenuItem = NewMenuItem("showHideConnectionMenuToolStripMenuItem", "Show/hide connection", showHideConnectionMenuToolStripMenuItem_Click),
                recheckToolStripMenuItem = NewMenuItem("recheckToolStripMenuItem", "Recheck boards", recheckToolStripMenuItem_Click),
                exitToolStripMenuItem = NewMenuItem("exitToolStripMenuItem", "Exit", exitToolStripMenuItem_Click));
            axesToolStripMenuItem = NewMenuItem("axesToolStripMenuItem", "Axes",
                axes1ToolStripMenuItem = NewMenuItem("axes1ToolStripMenuItem", "1", axes1_click),
                axes2ToolStripMenuItem = NewMenuItem("axes2ToolStripMenuItem", "2", axes2_click),
                axes3ToolStripMenuItem = NewMenuItem("axes3ToolStripMenuItem", "3", axes3_click),
                axes4ToolStripMenuItem = NewMenuItem("axes4ToolStripMenuItem", "4", axes4_click),
                customToolStripMenuItem = NewMenuItem("customToolStripMenuItem", "Custom...", customToolStripMenuItem_Click));
            cSVToolStripMenuItem = NewMenuItem("cSVToolStripMenuItem", "CSV",
                saveToolStripMenuItem = NewMenuItem("saveToolStripMenuItem", "Save", SaveDatabase),
                saveAsToolStripMenuItem = NewMenuItem("saveAsToolStripMenuItem", "Save as...", SaveAsDatabase),
                loadToolStripMenuItem = NewMenuItem("loadToolStripMenuItem", "Load...", LoadButton_Click),
                openToolStripMenuItem = NewMenuItem("openToolStripMenuItem", "Open in editor", OpenCSVButton_Click));
            menuStrip1.Items.AddRange(new ToolStripItem[] { fileToolStripMenuItem, axesToolStripMenuItem, cSVToolStripMenuItem });

            statusStrip1 = new StatusStrip { Name = "statusStrip1" };
            statusLabel1 = new ToolStripStatusLabel { Name = "statusLabel1", Text = "Disconnected" };
            statusLabel2 = new ToolStripStatusLabel { Name = "statusLabel2" };
            statusStrip1.Items.AddRange(new ToolStripItem[] { statusLabel1, statusLabel2 });

            // The button bar: moves and files on the left, the connection on the right.
            panel1 = new Panel { Name = "panel1", Dock = DockStyle.Top, Height = 36 };
            runButton = Add(panel1, new Button { Image = play, ImageAlign = ContentAlignment.MiddleLeft, TextAlign = ContentAlignment.MiddleRight }, "runButton", "Run", 4, 4, 60, 28);
            runButton.Click += runButton_Click;
            runTip1 = new ToolTip(components);
            runTip1.SetToolTip(runButton, "Run the checked axes to their targets");
            stopButton = Add(panel1, new Button(), "stopButton", "Stop", 68, 4, 55, 28);
            stopButton.Click += stopButton_Click;
            MoveUpContinuous = Add(panel1, new Button(), "MoveUpContinuous", "Hold up", 127, 4, 70, 28);
            MoveUpContinuous.MouseDown += MoveUpContinuous_MouseDown;
            MoveUpContinuous.MouseUp += MoveUpContinuous_MouseUp;
            MoveDownContinuous = Add(panel1, new Button(), "MoveDownContinuous", "Hold down", 201, 4, 80, 28);
            MoveDownContinuous.MouseDown += MoveDownContinuous_MouseDown;
            MoveDownContinuous.MouseUp += MoveDownContinuous_MouseUp;
            SetPositionButton = Add(panel1, new Button(), "SetPositionButton", "Set position", 285, 4, 90, 28);
            SetPositionButton.Click += SetPositionButton_Click;
            SaveButton = Add(panel1, new Button(), "SaveButton", "Save", 379, 4, 55, 28);
            SaveButton.Click += SaveButton_Click;
            SaveAsButton = Add(panel1, new Button(), "SaveAsButton", "Save as", 438, 4, 65, 28);
            SaveAsButton.Click += SaveAsButton_Click;
            notesButton = Add(panel1, new Button(), "notesButton", "Notes", 507, 4, 60, 28);
            notesButton.Click += notesButton_Click;
            PortLabel = Add(panel1, new Label { TextAlign = ContentAlignment.MiddleRight }, "PortLabel", "Port", 580, 4, 40, 28);
            ComNames = Add(panel1, new ComboBox(), "ComNames", "", 624, 8, 120, 24);
            RefreshButton = Add(panel1, new Button(), "RefreshButton", "Refresh", 748, 4, 65, 28);
            RefreshButton.Click += Refresh;
            ComConnect = Add(panel1, new Button(), "ComConnect", "Connect", 817, 4, 70, 28);
            ComConnect.Click += ComConnect_Click;
            DisconnectButton = Add(panel1, new Button(), "DisconnectButton", "Disconnect", 891, 4, 85, 28);
            DisconnectButton.Click += Disconnect_Click;

            // Column captions over the axis rows.
            panel4 = new Panel { Name = "panel4", Dock = DockStyle.Top, Height = 20 };
            label1 = Add(panel4, new Label(), "label1", "Axis (click: backlash)", Column(1), 2, 200, 18);
            label2 = Add(panel4, new Label(), "label2", "Step (mm)", Column(4), 2, 108, 18);
            label3 = Add(panel4, new Label(), "label3", "Velocity (mm/s)", Column(7), 2, 108, 18);
            label4 = Add(panel4, new Label(), "label4", "Target (mm)", Column(10), 2, 108, 18);
            label5 = Add(panel4, new Label(), "label5", "Position (mm)", Column(13), 2, 130, 18);

            // The "all" row: its values go to every checked axis.
            panel5 = new Panel { Name = "panel5", Dock = DockStyle.Top, Height = 33 };
            allCheckBox = Cell(panel5, new BigCheckBox(), "allCheckBox", "", 0);
            allCheckBox.CheckedChanged += allCheckBox_CheckedChanged;
            moveUpAll = Cell(panel5, new Button(), "moveUpAll", "Up", 2, moveUpAll_Click);
            moveDownAll = Cell(panel5, new Button(), "moveDownAll", "Down", 3, moveDownAll_Click);
            stepsAll = Cell(panel5, new TextBox(), "stepsAll", "0.000", 4);
            stepsAll.TextChanged += stepsAll_TextChanged;
            stepsUpAll = Cell(panel5, new Button(), "stepsUpAll", "+", 5, StepsUpAll_Click);
            stepsDownAll = Cell(panel5, new Button(), "stepsDownAll", "-", 6, StepsDownAll_Click);
            velocityAll = Cell(panel5, new TextBox(), "velocityAll", "0.000", 7);
            velocityAll.TextChanged += velocityAll_TextChanged;
            velocityUpAll = Cell(panel5, new Button(), "velocityUpAll", "+", 8, velocityUpAll_Click);
            velocityDownAll = Cell(panel5, new Button(), "velocityDownAll", "-", 9, velocityDownAll_Click);
            targetAll = Cell(panel5, new TextBox(), "targetAll", "0.000", 10);
            targetAll.TextChanged += targetAll_TextChanged;
            targetUpAll = Cell(panel5, new Button(), "targetUpAll", "+", 11, targetUpAll_Click);
            targetDownAll = Cell(panel5, new Button(), "targetDownAll", "-", 12, targetDownAll_Click);

            // The axis rows, 33 px each; axesCountChange() sets the height so that only the
            // first axesCount rows show.
            tableLayoutPanel1 = new TableLayoutPanel { Name = "tableLayoutPanel1", Dock = DockStyle.Top, ColumnCount = RowColumns.Length + 1, RowCount = 8 };
            foreach (int width in RowColumns)
                tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, width));
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int row = 0; row < 8; row++)
                tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 33));
            Row(1, out bigCheckBox1, out name1, out moveUp1, out moveDown1, out steps1, out stepsUp1, out stepsDown1, out velocity1, out VelocityUp1, out velocityDown1, out target1, out targetUp1, out targetDown1, out position1, out zero1, out delta1, out ProgressPanel11, out comment1, out progressStop1);
            Row(2, out bigCheckBox2, out name2, out moveUp2, out moveDown2, out steps2, out stepsUp2, out stepsDown2, out velocity2, out VelocityUp2, out velocityDown2, out target2, out targetUp2, out targetDown2, out position2, out zero2, out delta2, out ProgressPanel12, out comment2, out progressStop2);
            Row(3, out bigCheckBox3, out name3, out moveUp3, out moveDown3, out steps3, out stepsUp3, out stepsDown3, out velocity3, out VelocityUp3, out velocityDown3, out target3, out targetUp3, out targetDown3, out position3, out zero3, out delta3, out ProgressPanel13, out comment3, out progressStop3);
            Row(4, out bigCheckBox4, out name4, out moveUp4, out moveDown4, out steps4, out stepsUp4, out stepsDown4, out velocity4, out VelocityUp4, out velocityDown4, out target4, out targetUp4, out targetDown4, out position4, out zero4, out delta4, out ProgressPanel14, out comment4, out progressStop4);
            Row(5, out bigCheckBox5, out name5, out moveUp5, out moveDown5, out steps5, out stepsUp5, out stepsDown5, out velocity5, out VelocityUp5, out velocityDown5, out target5, out targetUp5, out targetDown5, out position5, out zero5, out delta5, out ProgressPanel15, out comment5, out progressStop5);
            Row(6, out bigCheckBox6, out name6, out moveUp6, out moveDown6, out steps6, out stepsUp6, out stepsDown6, out velocity6, out VelocityUp6, out velocityDown6, out target6, out targetUp6, out targetDown6, out position6, out zero6, out delta6, out ProgressPanel16, out comment6, out progressStop6);
            Row(7, out bigCheckBox7, out name7, out moveUp7, out moveDown7, out steps7, out stepsUp7, out stepsDown7, out velocity7, out VelocityUp7, out velocityDown7, out target7, out targetUp7, out targetDown7, out position7, out zero7, out delta7, out ProgressPanel17, out comment7, out progressStop7);
            Row(8, out bigCheckBox8, out name8, out moveUp8, out moveDown8, out steps8, out stepsUp8, out stepsDown8, out velocity8, out VelocityUp8, out velocityDown8, out target8, out targetUp8, out targetDown8, out position8, out zero8, out delta8, out ProgressPanel18, out comment8, out progressStop8);
            tableLayoutPanel1.Height = 35 + 7 * 33;

            // One-shot timers that wait for a pause in typing before a velocity is checked.
            textTimer0 = TypingTimer(textTimer0_Tick);
            textTimer1 = TypingTimer(textTimer1_Tick);
            textTimer2 = TypingTimer(textTimer2_Tick);
            textTimer3 = TypingTimer(textTimer3_Tick);
            textTimer4 = TypingTimer(textTimer4_Tick);
            textTimer5 = TypingTimer(textTimer5_Tick);
            textTimer6 = TypingTimer(textTimer6_Tick);
            textTimer7 = TypingTimer(textTimer7_Tick);
            textTimerAll = TypingTimer(textTimerAll_Tick);

            Name = "NANCSY";
            Text = "NANCSY";
            ClientSize = new Size(1000, 410);
            MainMenuStrip = menuStrip1;
            Controls.Add(tableLayoutPanel1);
            Controls.Add(panel5);
            Controls.Add(panel4);
            Controls.Add(panel1);
            Controls.Add(statusStrip1);
            Controls.Add(menuStrip1);
            Load += NANCSY_Load;
            FormClosed += NANCSY_FormClosed;
            ResizeEnd += NANCSY_ResizeEnd;
            ResumeLayout(false);
            PerformLayout();
        }

        // One axis row of tableLayoutPanel1; every control is named with the axis number n.
        private void Row(int n, out BigCheckBox check, out Label name, out Button moveUp, out Button moveDown,
            out TextBox steps, out Button stepsUp, out Button stepsDown, out TextBox velocity, out Button velocityUp,
            out Button velocityDown, out TextBox target, out Button targetUp, out Button targetDown, out TextBox position,
            out Button zero, out Button delta, out Panel progressPanel, out TextBox comment, out Panel progressStop)
        {
            int row = n - 1;
            check = InRow(new BigCheckBox(), "bigCheckBox", "", n, 0);
            name = InRow(new Label { TextAlign = ContentAlignment.MiddleLeft, Cursor = Cursors.Hand }, "name", "Axis " + n, n, 1);
            name.Click += BacklashSettings;
            moveUp = InRow(new Button(), "moveUp", "Up", n, 2);
            moveUp.Click += moveUp_Click;
            moveDown = InRow(new Button(), "moveDown", "Down", n, 3);
            moveDown.Click += moveDown_Click;
            steps = InRow(new TextBox(), "steps", "0.000", n, 4);
            steps.TextChanged += steps_TextChanged;
            stepsUp = InRow(new Button(), "stepsUp", "+", n, 5);
            stepsUp.Click += stepsUp_Click;
            stepsDown = InRow(new Button(), "stepsDown", "-", n, 6);
            stepsDown.Click += stepsDown_Click;
            velocity = InRow(new TextBox(), "velocity", "0.000", n, 7);
            velocity.TextChanged += velocity_TextChanged;
            velocityUp = InRow(new Button(), "VelocityUp", "+", n, 8);
            velocityUp.Click += VelocityUp_Click;
            velocityDown = InRow(new Button(), "velocityDown", "-", n, 9);
            velocityDown.Click += velocityDown_Click;
            target = InRow(new TextBox(), "target", "0.000", n, 10);
            target.TextChanged += target_TextChanged;
            targetUp = InRow(new Button(), "targetUp", "+", n, 11);
            targetUp.Click += targetUp_Click;
            targetDown = InRow(new Button(), "targetDown", "-", n, 12);
            targetDown.Click += targetDown_Click;
            position = InRow(new TextBox { ReadOnly = true }, "position", "0.000", n, 13);
            zero = InRow(new Button(), "zero", "0", n, 14);
            zero.Click += Zero_click;
            delta = InRow(new Button(), "delta", "R", n, 15);
            delta.Click += Delta_click;
            // The comment box and the progress bar share one span; the notes button shows one of them.
            Panel panel = progressPanel = InRow(new Panel(), "ProgressPanel1", "", n, 16);
            TextBox box = comment = new TextBox { Name = "comment" + n, Dock = DockStyle.Fill, Visible = false };
            // Mono lays out no hidden control, so the comment box is kept at the panel's width here:
            // the bar takes its width from it.
            panel.Resize += (sender, e) => box.Width = panel.ClientSize.Width;
            progressStop = new Panel { Name = "progressStop" + n, Dock = DockStyle.Left, Width = 0, BackColor = Color.Red };
            progressPanel.Controls.Add(comment);
            progressPanel.Controls.Add(progressStop);
        }

        private T InRow<T>(T control, string name, string text, int n, int column) where T : Control
        {
            control.Name = name + n;
            control.Text = text;
            control.Dock = DockStyle.Fill;
            control.Margin = new Padding(1);
            tableLayoutPanel1.Controls.Add(control, column, n - 1);
            return control;
        }

        private static int Column(int column)
        {
            int x = 0;
            for (int i = 0; i < column; i++)
                x += RowColumns[i];
            return x;
        }

        // A control of the "all" row, placed over the same column of the axis rows.
        private static T Cell<T>(Control parent, T control, string name, string text, int column, EventHandler click = null) where T : Control
        {
            Add(parent, control, name, text, Column(column) + 1, 1, RowColumns[column] - 2, 31);
            if (click != null)
                control.Click += click;
            return control;
        }

        internal static T Add<T>(Control parent, T control, string name, string text, int x, int y, int width, int height) where T : Control
        {
            control.Name = name;
            control.Text = text;
            control.SetBounds(x, y, width, height);
            parent.Controls.Add(control);
            return control;
        }

        private static ToolStripMenuItem NewMenuItem(string name, string text, params ToolStripItem[] items)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text) { Name = name };
            item.DropDownItems.AddRange(items);
            return item;
        }

        private static ToolStripMenuItem NewMenuItem(string name, string text, EventHandler click)
        {
            return new ToolStripMenuItem(text, null, click) { Name = name };
        }

        private Timer TypingTimer(EventHandler tick)
        {
            Timer typingTimer = new Timer(components) { Interval = 1000 };
            typingTimer.Tick += tick;
            return typingTimer;
        }
    }
}
