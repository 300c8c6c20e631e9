// Stands in for the measuring device (a host that is not here): runs the Modbus TCP stand-in on
// 127.0.0.1 until Ctrl+C or the process is ended.
namespace DeviceSimulator
{
    public static class Program
    {
        /// <summary>
        /// Usage: DeviceSimulator [port] (default 5020).
        /// </summary>
        public static void Main(string[] args)
        {
            using var simulator = new ModbusDeviceSimulator(args.Length > 0 ? int.Parse(args[0]) : 5020);
            simulator.Start();
            Console.WriteLine("Device stand-in listening on 127.0.0.1:" + simulator.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
