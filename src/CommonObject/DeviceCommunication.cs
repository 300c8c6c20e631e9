namespace CalibrationUtilityTool.CommonObject
{
    /// <summary>
    /// Where the device is reached: a Modbus TCP host and port, and the device's Modbus unit address.
    /// </summary>
    public class DeviceCommunication
    {
        public DeviceCommunication(string host, int port, byte address)
        {
            Host = host;
            Port = port;
            Address = address;
        }

        public string Host { get; }

        public int Port { get; }

        /// <summary>
        /// Modbus unit address, sent as the unit id of every request.
        /// </summary>
        public byte Address { get; }
    }
}
