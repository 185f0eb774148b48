// Stand-in for SerialPortTester.SerialPortFixer, outside code that no registry serves.
// The Monitor Loader calls Execute(portName) before it opens the port: this one opens the
// named port and closes it again, and throws when that fails.
using System.IO.Ports;

namespace SerialPortTester
{
    public class SerialPortFixer
    {
        public static void Execute(string portName)
        {
            using (SerialPort port = new SerialPort(null))
            {
                port.PortName = portName;
                port.Open();
                port.Close();
            }
        }
    }
}
