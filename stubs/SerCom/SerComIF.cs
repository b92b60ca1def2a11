// Stand-in for the maker's serial library SerCom, which is not here: the members NANCSY calls,
// on System.IO.Ports.SerialPort.
using System;
using System.IO.Ports;

namespace SerCom
{
    public class SerComIF
    {
        private SerialPort port;

        public bool OpenPort(string portName, int baudRate)
        {
            port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One) { ReadTimeout = 100 };
            try
            {
                port.Open();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void ClosePort()
        {
            if (port != null && port.IsOpen)
                port.Close();
        }

        public void WriteByte(byte data)
        {
            port.Write(new[] { data }, 0, 1);
        }

        public void ReadByte(out byte data, out bool available)
        {
            try
            {
                data = (byte)port.ReadByte();
                available = true;
            }
            catch (TimeoutException)
            {
                data = 0;
                available = false;
            }
        }
    }
}
