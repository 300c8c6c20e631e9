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
    /// Exceptions: 1 for other functions, 2 for a range past 65535 or a bad count, 3 for an access
    /// value whose high word is not 0x1326, 4 for coefficient access with no coefficient selected.
    /// </summary>
    public class ModbusDeviceSimulator : IDisposable
    {
        public const ushort AccessRegister = 0xF0B0;
        public const ushort ValueRegister = 0xF0B2;
        private const ushort AccessKey = 0x1326;

        private readonly HashSet<TcpClient> _clients = new HashSet<TcpClient>();
        private readonly int _requestedPort;
        private TcpListener _listener;
        private int? _selectedCoefficient;

        public ModbusDeviceSimulator(int port)
        {
            _requestedPort = port;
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
            _listener = new TcpListener(IPAddress.Loopback, _requestedPort);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = AcceptLoopAsync(_listener);
        }

        /// <summary>
        /// Stops listening and closes the open connections.
        /// </summary>
        public void Stop()
        {
            _listener?.Stop();
            _listener = null;
            lock (_clients)
            {
                foreach (var client in _clients)
                {
                    client.Dispose();
                }

                _clients.Clear();
            }
        }

        /// <summary>
        /// Same as Stop.
        /// </summary>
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
                return ToFloat(Registers[register], Registers[(ushort)(register + 1)]);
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
                Registers[(ushort)(register + 1)] = (ushort)bits;
            }
        }

        /// <summary>
        /// The value of a coefficient as a float (0 if it was never written).
        /// </summary>
        public float ReadCoefficient(int id)
        {
            lock (Registers)
            {
                return Coefficients.TryGetValue(id, out var words) ? ToFloat(words[0], words[1]) : 0f;
            }
        }

        private static float ToFloat(ushort high, ushort low)
        {
            return BitConverter.UInt32BitsToSingle(((uint)high << 16) | low);
        }

        private async Task AcceptLoopAsync(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    return;
                }

                lock (_clients)
                {
                    _clients.Add(client);
                }

                _ = ServeAsync(client);
            }
        }

        /// <summary>
        /// Answers one request after another until the client closes or sends a malformed frame.
        /// </summary>
        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var header = new byte[7];
                    while (true)
                    {
                        await stream.ReadExactlyAsync(header);
                        var length = (header[4] << 8) | header[5];
                        if (header[2] != 0 || header[3] != 0 || length < 2 || length > 254)
                        {
                            return;
                        }

                        var pdu = new byte[length - 1];
                        await stream.ReadExactlyAsync(pdu);
                        var answer = Handle(pdu);
                        var frame = new byte[7 + answer.Length];
                        Array.Copy(header, frame, 4);
                        frame[4] = (byte)((answer.Length + 1) >> 8);
                        frame[5] = (byte)(answer.Length + 1);
                        frame[6] = header[6];
                        answer.CopyTo(frame, 7);
                        await stream.WriteAsync(frame);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
                {
                }
                finally
                {
                    lock (_clients)
                    {
                        _clients.Remove(client);
                    }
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

            if (pdu.Length < 5)
            {
                return Fail(function, 3);
            }

            var start = (pdu[1] << 8) | pdu[2];
            var count = (pdu[3] << 8) | pdu[4];
            if (count < 1 || count > (function == 3 ? 125 : 123) || start + count > 65536)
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
                        int word;
                        if (!TryGet(start + i, out word))
                        {
                            return Fail(function, 4);
                        }

                        answer[2 + i * 2] = (byte)(word >> 8);
                        answer[3 + i * 2] = (byte)word;
                    }

                    return answer;
                }

                if (pdu.Length != 6 + count * 2 || pdu[5] != count * 2)
                {
                    return Fail(function, 3);
                }

                var values = new ushort[count];
                for (var i = 0; i < count; i++)
                {
                    values[i] = (ushort)((pdu[6 + i * 2] << 8) | pdu[7 + i * 2]);
                }

                var error = Write(start, values);
                return error != 0 ? Fail(function, error) : new[] { pdu[0], pdu[1], pdu[2], pdu[3], pdu[4] };
            }
        }

        /// <summary>
        /// Reads one register, routing 0xF0B2..0xF0B3 to the selected coefficient.
        /// </summary>
        private bool TryGet(int register, out int word)
        {
            word = 0;
            if (register == ValueRegister || register == ValueRegister + 1)
            {
                if (_selectedCoefficient == null)
                {
                    return false;
                }

                word = GetCoefficient(_selectedCoefficient.Value)[register - ValueRegister];
                return true;
            }

            word = Registers[register];
            return true;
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
