/*
 * Checks start-up with prepared settings and the connection controls and File menu, expecting the
 * port named below in the list. Each connection shows a "Set position" dialog, which Session
 * cancels because no answer is queued, so counting those titles counts connections.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace NANCSY.Tests
{
    // Jobs 1 and 2: the start, and the connection controls.
    public class StartTests
    {
        /// <summary>
        /// Expected both in the port list and in the status text.
        /// </summary>
        private const string Port = "/dev/ttyUSB0";

        [Fact]
        public void StartLoadsSettingsAndCsvFindsTheBoardAndAsksForPositions()
        {
            Session.Run(s =>
            {
                // Start-up shows only the Set position dialog.
                Assert.Equal(new[] { "Set position" }, s.Dialogs);
                Assert.Equal(3, s.Form.axesCount);
                // 35 for the first row plus 33 for each further row: 3 axes give 101.
                Assert.Equal(35 + 2 * 33, s.Get<TableLayoutPanel>("tableLayoutPanel1").Height);
                Assert.Equal("Lens", s.Text("name2"));
                Assert.Equal("1.250", s.Text("position2"));
                Assert.Equal("0.050", s.Text("steps2"));
                Assert.Contains(Port, s.Get<ComboBox>("ComNames").Items.Cast<string>());
                Assert.Equal("Connected to " + Port, s.Status);
            }, s =>
            {
                // Three axes, and axis 2's CSV line is renamed Lens with step 0.050 and positions
                // 1.250.
                s.Edit("Admin/userSettings", "axesCount=4", "axesCount=3");
                s.Edit("axesConfig.csv", "True,Axis 2,0.010,0.200,0.000,0.000", "True,Lens,0.050,0.200,1.250,1.250");
            });
        }

        [Fact]
        public void DisconnectRefreshAndConnectWithThePickedPortOnly()
        {
            Session.Run(s =>
            {
                s.Click("DisconnectButton");
                Assert.Equal("Disconnected", s.Status);
                ComboBox ports = s.Get<ComboBox>("ComNames");
                // Emptied so that only Refresh can put the port back.
                ports.Items.Clear();
                s.Click("RefreshButton");
                Assert.Contains(Port, ports.Items.Cast<string>());

                // With nothing picked, Connect only reports that a port is needed.
                ports.SelectedIndex = -1;
                s.Click("ComConnect");
                Assert.StartsWith("Connect with PORT ?", s.Status);

                ports.SelectedItem = Port;
                s.Click("ComConnect");
                Assert.Equal("Connected to " + Port, s.Status);
                // Start-up plus this reconnect.
                Assert.Equal(2, s.Dialogs.Count(title => title == "Set position"));
            });
        }

        [Fact]
        public void ReconnectShowHideAndRecheckFromTheFileMenu()
        {
            Session.Run(s =>
            {
                // Reconnecting from the menu also asks for positions again.
                s.Menu("fileToolStripMenuItem", "reconnectToolStripMenuItem");
                Assert.Equal("Connected to " + Port, s.Status);
                Assert.Equal(2, s.Dialogs.Count(title => title == "Set position"));

                // These five controls are hidden by one menu click and shown by the next.
                string[] connection = { "ComNames", "PortLabel", "RefreshButton", "ComConnect", "DisconnectButton" };
                s.Menu("fileToolStripMenuItem", "showHideConnectionMenuToolStripMenuItem");
                Assert.All(connection, name => Assert.False(s.Get<Control>(name).Visible));
                s.Menu("fileToolStripMenuItem", "showHideConnectionMenuToolStripMenuItem");
                Assert.All(connection, name => Assert.True(s.Get<Control>(name).Visible));

                // Axis 5 is driven by the board found with ID 1.
                s.Menu("fileToolStripMenuItem", "recheckToolStripMenuItem");
                // The log length is taken after the recheck, so only the move below is read.
                int log = Session.BoardLog().Length;
                s.Click("moveUp5");
                s.WaitForStop(5, "0.010");
                Assert.Contains(Session.BoardLog(log), line => line.StartsWith("board 1 axis 1 up 10 steps"));
            }, s => s.Edit("Admin/userSettings", "axesCount=4", "axesCount=5"));
        }
    }
}
