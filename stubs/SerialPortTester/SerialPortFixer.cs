// Stand-in for SerialPortTester.SerialPortFixer, outside Windows-only code that no registry serves.
// On Windows it clears a port's abort-on-error state flag before the port is opened; serial ports
// on Linux have no such flag, so there is nothing to reset here.
namespace SerialPortTester
{
    public static class SerialPortFixer
    {
        public static void Execute(string portName)
        {
        }
    }
}
