// Stands in for the measuring device (a host that is not here): runs the Modbus TCP stand-in on
// 127.0.0.1 until Ctrl+C or the process is ended.
namespace DeviceSimulator
{
    public static class Program
    {
        /// <summary>
        /// Usage: DeviceSimulator [port] (default 5020).
        /// </summary>
        public static int Main(string[] args)
        {
            var port = 5020;
            if (args.Length > 0 && !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("Usage: DeviceSimulator [port]");
                return 2;
            }

            // Not disposed: ProcessExit may still set it after Main has returned.
            var stop = new ManualResetEventSlim();
            using (var simulator = new ModbusDeviceSimulator(port))
            {
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                AppDomain.CurrentDomain.ProcessExit += (sender, e) => stop.Set();

                simulator.Start();
                Console.WriteLine("Device stand-in listening on 127.0.0.1:" + simulator.Port);
                stop.Wait();
            }

            return 0;
        }
    }
}
