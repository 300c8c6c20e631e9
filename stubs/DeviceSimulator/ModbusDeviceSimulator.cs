// Stands in for the measuring device (a host that is not here): a Modbus TCP server with 65536
// holding registers and the device's calibration coefficient access.
using System.Net;
using System.Net.Sockets;

namespace DeviceSimulator
{
    /// <summary>
    /// Serves Modbus TCP function 3 (read holding registers) and 16 (write multiple registers) on
    /// the loopback address. A register holds what was last written to it. Writing a 32-bit access
    /// value (high word first) whose high word is 0x1326 to 0xF0B0..0xF0B1 selects coefficient
    /// id = its low word; 0xF0B2..0xF0B3 then read and write that coefficient's own two registers.
    /// Exceptions: 1 for other functions, 2 for a range past 65535, 3 for an access value whose
    /// high word is not 0x1326, 4 for coefficient access with no coefficient selected.
    /// </summary>
    public class ModbusDeviceSimulator : IDisposable
    {
        private const int AccessRegister = 0xF0B0;
        private const int ValueRegister = 0xF0B2;
        private const ushort AccessKey = 0x1326;

        private readonly TcpListener _listener;
        private int? _selectedCoefficient;

        public ModbusDeviceSimulator(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>
        /// The port listened on, known after Start (a free one when constructed with 0).
        /// </summary>
        public int Port { get; private set; }

        /// <summary>
        /// The 65536 holding registers. Clients' requests lock this array; lock it too to change
        /// several registers at once while clients are served.
        /// </summary>
        public ushort[] Registers { get; } = new ushort[65536];

        /// <summary>
        /// Each coefficient's two registers (high word first), by coefficient id.
        /// </summary>
        public Dictionary<int, ushort[]> Coefficients { get; } = new Dictionary<int, ushort[]>();

        public void Start()
        {
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = AcceptLoopAsync();
        }

        /// <summary>
        /// Stops listening: new connections are refused. Stopping again does nothing.
        /// </summary>
        public void Stop()
        {
            _listener.Stop();
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// The float held in a register and the next one (high word first).
        /// </summary>
        public float ReadFloat(ushort register)
        {
            lock (Registers)
            {
                return BitConverter.UInt32BitsToSingle(((uint)Registers[register] << 16) | Registers[register + 1]);
            }
        }

        /// <summary>
        /// Stores a float in a register and the next one (high word first), e.g. a measured signal.
        /// </summary>
        public void WriteFloat(ushort register, float value)
        {
            var bits = BitConverter.SingleToUInt32Bits(value);
            lock (Registers)
            {
                Registers[register] = (ushort)(bits >> 16);
                Registers[register + 1] = (ushort)bits;
            }
        }

        /// <summary>
        /// The value of a coefficient as a float (0 if it was never written).
        /// </summary>
        public float ReadCoefficient(int id)
        {
            lock (Registers)
            {
                return Coefficients.TryGetValue(id, out var words) ? BitConverter.UInt32BitsToSingle(((uint)words[0] << 16) | words[1]) : 0f;
            }
        }

        /// <summary>
        /// Serves each client until it closes; ends with an exception once the listener stops.
        /// </summary>
        private async Task AcceptLoopAsync()
        {
            while (true)
            {
                _ = ServeAsync(await _listener.AcceptTcpClientAsync());
            }
        }

        /// <summary>
        /// Answers one request after another; ends with an exception once the client closes.
        /// </summary>
        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var header = new byte[7];
                while (true)
                {
                    await stream.ReadExactlyAsync(header);
                    var pdu = new byte[((header[4] << 8) | header[5]) - 1];
                    await stream.ReadExactlyAsync(pdu);
                    var answer = Handle(pdu);
                    header[4] = (byte)((answer.Length + 1) >> 8);
                    header[5] = (byte)(answer.Length + 1);
                    await stream.WriteAsync(header.Concat(answer).ToArray());
                }
            }
        }

        /// <summary>
        /// Returns the answer PDU to a request PDU.
        /// </summary>
        private byte[] Handle(byte[] pdu)
        {
            var function = pdu[0];
            if (function != 3 && function != 16)
            {
                return Fail(function, 1);
            }

            var start = (pdu[1] << 8) | pdu[2];
            var count = (pdu[3] << 8) | pdu[4];
            if (start + count > 65536)
            {
                return Fail(function, 2);
            }

            lock (Registers)
            {
                if (function == 3)
                {
                    var answer = new byte[2 + count * 2];
                    answer[0] = 3;
                    answer[1] = (byte)(count * 2);
                    for (var i = 0; i < count; i++)
                    {
                        var register = start + i;
                        var isValue = register == ValueRegister || register == ValueRegister + 1;
                        if (isValue && _selectedCoefficient == null)
                        {
                            return Fail(function, 4);
                        }

                        var word = isValue ? GetCoefficient(_selectedCoefficient.Value)[register - ValueRegister] : Registers[register];
                        answer[2 + i * 2] = (byte)(word >> 8);
                        answer[3 + i * 2] = (byte)word;
                    }

                    return answer;
                }

                var values = new ushort[count];
                for (var i = 0; i < count; i++)
                {
                    values[i] = (ushort)((pdu[6 + i * 2] << 8) | pdu[7 + i * 2]);
                }

                var error = Write(start, values);
                return error != 0 ? Fail(function, error) : pdu.Take(5).ToArray();
            }
        }

        /// <summary>
        /// Checks the whole write first, then stores it; returns a Modbus exception code or 0.
        /// </summary>
        private byte Write(int start, ushort[] values)
        {
            var end = start + values.Length;
            var selected = _selectedCoefficient;
            if (start <= AccessRegister + 1 && end > AccessRegister)
            {
                if (start > AccessRegister || end < AccessRegister + 2 || values[AccessRegister - start] != AccessKey)
                {
                    return 3;
                }

                selected = values[AccessRegister + 1 - start];
            }

            if (start <= ValueRegister + 1 && end > ValueRegister && selected == null)
            {
                return 4;
            }

            _selectedCoefficient = selected;
            for (var i = 0; i < values.Length; i++)
            {
                var register = start + i;
                if (register == ValueRegister || register == ValueRegister + 1)
                {
                    GetCoefficient(selected.Value)[register - ValueRegister] = values[i];
                }
                else
                {
                    Registers[register] = values[i];
                }
            }

            return 0;
        }

        private ushort[] GetCoefficient(int id)
        {
            if (!Coefficients.TryGetValue(id, out var words))
            {
                words = new ushort[2];
                Coefficients[id] = words;
            }

            return words;
        }

        private static byte[] Fail(byte function, byte code)
        {
            return new[] { (byte)(function | 0x80), code };
        }
    }
}
