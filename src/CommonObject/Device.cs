using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Calibration.Configuration.CalibrationTree;
using Calibration.Configuration.Communications;
using CalibrationUtilityTool.CommonObject.Communication;
using BaseParameter = Calibration.Configuration.CalibrationTree.Base.Parameter;
using DeviceParameter = CalibrationUtilityTool.CommonObject.ConfigurationClasses.Parameter;

namespace CalibrationUtilityTool.CommonObject
{
    /// <summary>
    /// A measuring device reached over Modbus TCP, with its calibration tree. Each call opens its
    /// own connection and sends one request per parameter (function 3 to read, 16 to write);
    /// calls never overlap on the wire.
    /// </summary>
    public class Device
    {
        /// <summary>
        /// Milliseconds to wait for the connection and for each send or answer.
        /// </summary>
        private const int TimeoutMs = 1000;

        /// <summary>
        /// One request at a time across all callers (a polling loop and a restore may overlap).
        /// </summary>
        private readonly SemaphoreSlim _requestLock = new SemaphoreSlim(1, 1);

        public Device(CalibrationTree calibrationTree, string host, int port, byte address, string deviceName, string deviceId)
        {
            CalibrationTree = calibrationTree;
            DeviceCommunication = new DeviceCommunication(host, port, address);
            DeviceName = deviceName;
            DeviceId = deviceId;
        }

        public CalibrationTree CalibrationTree { get; }

        public string DeviceName { get; }

        public string DeviceId { get; }

        public DeviceCommunication DeviceCommunication { get; }

        private enum RegisterKind
        {
            None,
            Integer,
            Float
        }

        /// <summary>
        /// Reads the parameters. Returns one entry per parameter, with a null value where the device
        /// refused the read or the registers could not be converted; returns an empty dictionary when
        /// the device does not answer.
        /// </summary>
        public Task<Dictionary<DeviceParameter, object>> ReadParameters(IEnumerable<BaseParameter> parameters)
        {
            var items = parameters.ToList();
            return RunAlone(() =>
            {
                var result = new Dictionary<DeviceParameter, object>();
                try
                {
                    using (var client = new TcpClient { ReceiveTimeout = TimeoutMs, SendTimeout = TimeoutMs })
                    {
                        Connect(client);
                        foreach (var parameter in items)
                        {
                            var modbus = (ModbusCommunication)parameter.Communication;
                            var kind = GetKind(parameter.ValueType, modbus.Length);
                            var registers = kind == RegisterKind.None ? null : Transact(client.GetStream(), modbus.Register, (int)modbus.Length, null);
                            var key = new DeviceParameter { Name = parameter.Name, CommunicationParameters = parameter.Communication };
                            result[key] = registers == null ? null : Decode(kind, parameter.ValueType, registers);
                        }
                    }
                }
                catch (Exception ex) when (IsConnectionFailure(ex))
                {
                    result.Clear();
                }

                return result;
            });
        }

        /// <summary>
        /// Writes each parameter's Value. Parameters whose value does not convert to their registers
        /// are not sent. With nothing written, the status is ValueNotWriten if the device refused any
        /// parameter and DataError otherwise.
        /// </summary>
        public Task<ReadWriteResult> WriteParameters(IEnumerable<BaseParameter> parameters)
        {
            var items = parameters.ToList();
            return RunAlone(() =>
            {
                var updated = new List<DeviceParameter>();
                var failed = new List<string>();
                var refused = false;
                using (var client = new TcpClient { ReceiveTimeout = TimeoutMs, SendTimeout = TimeoutMs })
                {
                    for (var index = 0; index < items.Count; index++)
                    {
                        var parameter = items[index];
                        var modbus = (ModbusCommunication)parameter.Communication;
                        var registers = Encode(GetKind(parameter.ValueType, modbus.Length), modbus.Length, parameter.Value);
                        if (registers == null)
                        {
                            failed.Add(parameter.Name);
                            continue;
                        }

                        try
                        {
                            if (!client.Connected)
                            {
                                Connect(client);
                            }

                            if (Transact(client.GetStream(), modbus.Register, registers.Length, registers) == null)
                            {
                                refused = true;
                                failed.Add(parameter.Name);
                                continue;
                            }
                        }
                        catch (Exception ex) when (IsConnectionFailure(ex))
                        {
                            failed.AddRange(items.Skip(index).Select(item => item.Name));
                            return new ReadWriteResult(ReadWriteStatus.ConnectionError, updated, failed);
                        }

                        updated.Add(new DeviceParameter { Name = parameter.Name, CommunicationParameters = parameter.Communication, Value = parameter.Value });
                    }
                }

                var status = failed.Count == 0 ? ReadWriteStatus.Ok
                    : updated.Count > 0 ? ReadWriteStatus.SomethingWriten
                    : refused ? ReadWriteStatus.ValueNotWriten
                    : ReadWriteStatus.DataError;
                return new ReadWriteResult(status, updated, failed);
            });
        }

        private async Task<T> RunAlone<T>(Func<T> exchange)
        {
            await _requestLock.WaitAsync().ConfigureAwait(false);
            try
            {
                return await Task.Run(exchange).ConfigureAwait(false);
            }
            finally
            {
                _requestLock.Release();
            }
        }

        /// <summary>
        /// How a value type lays out in registers: an unsigned integer of 1 or 2 registers, or an
        /// IEEE 754 single in 2 registers; None for anything else.
        /// </summary>
        private static RegisterKind GetKind(string valueType, uint length)
        {
            switch (valueType)
            {
                case "uint8_T":
                case "uint16_T":
                case "uint32_T":
                case "UInteger":
                    return length == 1 || length == 2 ? RegisterKind.Integer : RegisterKind.None;
                case "float32_T":
                case "Float":
                case "DecimalWithErrorCode":
                    return length == 2 ? RegisterKind.Float : RegisterKind.None;
                default:
                    return RegisterKind.None;
            }
        }

        /// <summary>
        /// Turns registers (high word first) into a long, a double that prints as the float does, or
        /// for a NaN "DecimalWithErrorCode" the text "Error N" with N the code in its low 16 bits.
        /// </summary>
        private static object Decode(RegisterKind kind, string valueType, ushort[] registers)
        {
            if (kind == RegisterKind.Integer)
            {
                return registers.Length == 1 ? registers[0] : ((long)registers[0] << 16) | registers[1];
            }

            var bits = ((uint)registers[0] << 16) | registers[1];
            var value = BitConverter.ToSingle(BitConverter.GetBytes(bits), 0);
            if (float.IsNaN(value) && valueType == "DecimalWithErrorCode")
            {
                return "Error " + (bits & 0xFFFF).ToString(CultureInfo.InvariantCulture);
            }

            return double.Parse(value.ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Turns a value into registers (high word first), or null when it does not convert.
        /// </summary>
        private static ushort[] Encode(RegisterKind kind, uint length, object value)
        {
            if (value == null || kind == RegisterKind.None)
            {
                return null;
            }

            try
            {
                var number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                var bits = kind == RegisterKind.Float
                    ? BitConverter.ToUInt32(BitConverter.GetBytes((float)number), 0)
                    : Convert.ToUInt32(number);
                if (length == 1)
                {
                    return bits > ushort.MaxValue ? null : new[] { (ushort)bits };
                }

                return new[] { (ushort)(bits >> 16), (ushort)bits };
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return null;
            }
        }

        /// <summary>
        /// The device did not answer: the connection failed, timed out or broke off.
        /// </summary>
        private static bool IsConnectionFailure(Exception ex)
        {
            return ex is IOException || ex is SocketException || ex is AggregateException;
        }

        private void Connect(TcpClient client)
        {
            if (!client.ConnectAsync(DeviceCommunication.Host, DeviceCommunication.Port).Wait(TimeoutMs))
            {
                throw new IOException("The device did not accept the connection in time");
            }
        }

        /// <summary>
        /// Sends one request, function 16 with the values or else function 3, and waits for its
        /// answer. Returns the registers read or written, or null for a Modbus exception answer.
        /// </summary>
        private ushort[] Transact(Stream stream, ushort register, int count, ushort[] values)
        {
            var function = (byte)(values == null ? 3 : 16);
            var request = new List<byte> { 0, 0, 0, 0, 0, 0, DeviceCommunication.Address, function, (byte)(register >> 8), (byte)register, 0, (byte)count };
            if (values != null)
            {
                request.Add((byte)(count * 2));
                foreach (var value in values)
                {
                    request.Add((byte)(value >> 8));
                    request.Add((byte)value);
                }
            }

            request[5] = (byte)(request.Count - 6);
            stream.Write(request.ToArray(), 0, request.Count);

            var header = ReadExactly(stream, 7);
            var answer = ReadExactly(stream, ((header[4] << 8) | header[5]) - 1);
            if (answer[0] != function)
            {
                return null;
            }

            if (values != null)
            {
                return values;
            }

            var registers = new ushort[count];
            for (var i = 0; i < count; i++)
            {
                registers[i] = (ushort)((answer[2 + i * 2] << 8) | answer[3 + i * 2]);
            }

            return registers;
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (var offset = 0; offset < count;)
            {
                var read = stream.Read(buffer, offset, count - offset);
                if (read == 0)
                {
                    throw new IOException("The device closed the connection");
                }

                offset += read;
            }

            return buffer;
        }
    }
}
