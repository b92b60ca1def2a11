using System.IO;
using Xunit;

namespace NANCSY.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartLoadsSettingsAndCsvFindsTheBoardAndAsksForPositions()
        {
            Session.Run(s =>
            {
                Assert.Equal(new[] { "Set position" }, s.Dialogs);
                Assert.Equal(3, s.Form.axesCount);
                Assert.Equal(35 + 2 * 33, s.Get<System.Windows.Forms.TableLayoutPanel>("tableLayoutPanel1").Height);
                Assert.Equal("Lens", s.Text("name2"));
                Assert.Equal("1.250", s.Text("position2"));
                Assert.Equal("0.050", s.Text("steps2"));
                Assert.Equal("Connected to /dev/ttyUSB0", s.Status);
            }, s =>
            {
                File.WriteAllText(s.PathOf("Admin/userSettings"), File.ReadAllText(s.PathOf("Admin/userSettings")).Replace("axesCount=4", "axesCount=3"));
                File.WriteAllText(s.PathOf("axesConfig.csv"), File.ReadAllText(s.PathOf("axesConfig.csv")).Replace("True,Axis 2,0.010,0.200,0.000,0.000", "True,Lens,0.050,0.200,1.250,1.250"));
            });
        }
    }
}
