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
using Calibration.Configuration.DataTypes;
using CalibrationUtilityTool.CommonObject.Communication;
using BaseParameter = Calibration.Configuration.CalibrationTree.Base.Parameter;
using DeviceParameter = CalibrationUtilityTool.CommonObject.ConfigurationClasses.Parameter;

namespace CalibrationUtilityTool.CommonObject
{
    /// <summary>
    /// A measuring device reached over Modbus TCP, with its calibration tree. Each call opens its
    /// own connection and sends one request per parameter; calls never overlap on the wire.
    /// </summary>
    public class Device
    {
        private const byte ReadHoldingRegisters = 3;
        private const byte WriteMultipleRegisters = 16;

        /// <summary>
        /// Milliseconds to wait for the connection and for each send or answer.
        /// </summary>
        private const int TimeoutMs = 1000;

        /// <summary>
        /// One request at a time across all callers (a polling loop and a restore may overlap).
        /// </summary>
        private readonly SemaphoreSlim _requestLock = new SemaphoreSlim(1, 1);

        private ushort _transactionId;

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

        /// <summary>
        /// Reads the parameters. Returns one entry per parameter, with a null value where the device
        /// refused the read or the registers could not be converted; returns an empty dictionary when
        /// the device does not answer.
        /// </summary>
        public async Task<Dictionary<DeviceParameter, object>> ReadParameters(IEnumerable<BaseParameter> parameters)
        {
            var items = parameters.ToList();
            var result = new Dictionary<DeviceParameter, object>();
            if (items.Count == 0)
            {
                return result;
            }

            await _requestLock.WaitAsync().ConfigureAwait(false);
            try
            {
                return await Task.Run(() =>
                {
                    try
                    {
                        using (var client = Connect())
                        {
                            var stream = client.GetStream();
                            foreach (var parameter in items)
                            {
                                var key = new DeviceParameter { Name = parameter.Name, CommunicationParameters = parameter.Communication };
                                var modbus = parameter.Communication as ModbusCommunication;
                                object value = null;
                                if (modbus != null && GetKind(parameter.ValueType, modbus.Length) != RegisterKind.None)
                                {
                                    var registers = Transact(stream, ReadHoldingRegisters, modbus.Register, (ushort)modbus.Length, null);
                                    value = registers == null ? null : Decode(parameter.ValueType, registers);
                                }

                                result[key] = value;
                            }
                        }

                        return result;
                    }
                    catch (Exception ex) when (IsConnectionFailure(ex))
                    {
                        return new Dictionary<DeviceParameter, object>();
                    }
                }).ConfigureAwait(false);
            }
            finally
            {
                _requestLock.Release();
            }
        }

        /// <summary>
        /// Writes each parameter's Value. Parameters whose value does not convert to their registers
        /// are not sent. With nothing written, the status is ValueNotWriten if the device refused any
        /// parameter and DataError otherwise.
        /// </summary>
        public async Task<ReadWriteResult> WriteParameters(IEnumerable<BaseParameter> parameters)
        {
            var items = parameters.ToList();
            var updated = new List<DeviceParameter>();
            var failed = new List<string>();
            if (items.Count == 0)
            {
                return new ReadWriteResult(ReadWriteStatus.Ok, updated, failed);
            }

            var refused = 0;
            var connectionError = false;
            await _requestLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await Task.Run(() =>
                {
                    TcpClient client = null;
                    var index = 0;
                    try
                    {
                        for (; index < items.Count; index++)
                        {
                            var parameter = items[index];
                            var modbus = parameter.Communication as ModbusCommunication;
                            var registers = modbus == null ? null : Encode(parameter.ValueType, modbus.Length, parameter.Value);
                            if (registers == null)
                            {
                                failed.Add(parameter.Name);
                                continue;
                            }

                            client = client ?? Connect();
                            if (Transact(client.GetStream(), WriteMultipleRegisters, modbus.Register, (ushort)registers.Length, registers) == null)
                            {
                                refused++;
                                failed.Add(parameter.Name);
                                continue;
                            }

                            updated.Add(new DeviceParameter { Name = parameter.Name, CommunicationParameters = parameter.Communication, Value = parameter.Value });
                        }
                    }
                    catch (Exception ex) when (IsConnectionFailure(ex))
                    {
                        connectionError = true;
                        failed.AddRange(items.Skip(index).Select(parameter => parameter.Name));
                    }
                    finally
                    {
                        client?.Dispose();
                    }
                }).ConfigureAwait(false);
            }
            finally
            {
                _requestLock.Release();
            }

            ReadWriteStatus status;
            if (connectionError)
            {
                status = ReadWriteStatus.ConnectionError;
            }
            else if (failed.Count == 0)
            {
                status = ReadWriteStatus.Ok;
            }
            else if (updated.Count > 0)
            {
                status = ReadWriteStatus.SomethingWriten;
            }
            else
            {
                status = refused > 0 ? ReadWriteStatus.ValueNotWriten : ReadWriteStatus.DataError;
            }

            return new ReadWriteResult(status, updated, failed);
        }

        private enum RegisterKind
        {
            None,
            Integer,
            Float
        }

        /// <summary>
        /// How a value type lays out in registers: an unsigned integer of 1 or 2 registers, or an
        /// IEEE 754 single in 2 registers; None for anything else.
        /// </summary>
        private static RegisterKind GetKind(string valueType, uint length)
        {
            switch (valueType)
            {
                case nameof(ConfigValueType.uint8_T):
                case nameof(ConfigValueType.uint16_T):
                case nameof(ConfigValueType.uint32_T):
                case "UInteger":
                    return length == 1 || length == 2 ? RegisterKind.Integer : RegisterKind.None;
                case nameof(ConfigValueType.float32_T):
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
        private static object Decode(string valueType, ushort[] registers)
        {
            if (GetKind(valueType, (uint)registers.Length) == RegisterKind.Integer)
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
        private static ushort[] Encode(string valueType, uint length, object value)
        {
            var kind = GetKind(valueType, length);
            if (value == null || kind == RegisterKind.None)
            {
                return null;
            }

            try
            {
                uint bits;
                if (kind == RegisterKind.Float)
                {
                    bits = BitConverter.ToUInt32(BitConverter.GetBytes((float)Convert.ToDouble(value, CultureInfo.InvariantCulture)), 0);
                }
                else
                {
                    bits = value is string
                        ? Convert.ToUInt32(Convert.ToDouble(value, CultureInfo.InvariantCulture))
                        : Convert.ToUInt32(value, CultureInfo.InvariantCulture);
                    if (length == 1)
                    {
                        return bits > ushort.MaxValue ? null : new[] { (ushort)bits };
                    }
                }

                return new[] { (ushort)(bits >> 16), (ushort)bits };
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return null;
            }
        }

        private TcpClient Connect()
        {
            var client = new TcpClient { ReceiveTimeout = TimeoutMs, SendTimeout = TimeoutMs, NoDelay = true };
            try
            {
                var connect = client.ConnectAsync(DeviceCommunication.Host, DeviceCommunication.Port);
                if (!connect.Wait(TimeoutMs))
                {
                    connect.ContinueWith(task => task.Exception, TaskContinuationOptions.OnlyOnFaulted);
                    throw new IOException("The device did not accept the connection in time");
                }

                return client;
            }
            catch
            {
                client.Dispose();
                throw;
            }
        }

        private static bool IsConnectionFailure(Exception ex)
        {
            return ex is IOException || ex is SocketException || ex is AggregateException || ex is ObjectDisposedException;
        }

        /// <summary>
        /// Sends one request and waits for its answer. Returns the registers read (function 3), the
        /// registers written (function 16), or null for a Modbus exception answer. Throws
        /// IOException when the answer is missing or malformed.
        /// </summary>
        private ushort[] Transact(NetworkStream stream, byte function, ushort register, ushort count, ushort[] values)
        {
            var transactionId = unchecked(++_transactionId);
            var pdu = new List<byte> { function, (byte)(register >> 8), (byte)register, (byte)(count >> 8), (byte)count };
            if (values != null)
            {
                pdu.Add((byte)(values.Length * 2));
                foreach (var value in values)
                {
                    pdu.Add((byte)(value >> 8));
                    pdu.Add((byte)value);
                }
            }

            var frame = new List<byte>
            {
                (byte)(transactionId >> 8), (byte)transactionId, 0, 0,
                (byte)((pdu.Count + 1) >> 8), (byte)(pdu.Count + 1), DeviceCommunication.Address
            };
            frame.AddRange(pdu);
            stream.Write(frame.ToArray(), 0, frame.Count);

            var header = ReadExactly(stream, 7);
            var length = (header[4] << 8) | header[5];
            if (((header[0] << 8) | header[1]) != transactionId || header[2] != 0 || header[3] != 0 || length < 3 || length > 254)
            {
                throw new IOException("Unexpected Modbus answer header");
            }

            var answer = ReadExactly(stream, length - 1);
            if (answer[0] == (function | 0x80))
            {
                return null;
            }

            if (answer[0] == WriteMultipleRegisters && function == WriteMultipleRegisters && length == 6)
            {
                return values;
            }

            if (answer[0] == ReadHoldingRegisters && function == ReadHoldingRegisters && answer[1] == count * 2 && length == 3 + count * 2)
            {
                var registers = new ushort[count];
                for (var i = 0; i < count; i++)
                {
                    registers[i] = (ushort)((answer[2 + i * 2] << 8) | answer[3 + i * 2]);
                }

                return registers;
            }

            throw new IOException("Unexpected Modbus answer");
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
