namespace CalibrationUtilityTool.Services
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Calibration.Configuration.CalibrationTree;
    using CommonObject;
    using CommonObject.Communication;
    using CommonObject.Exceptions;

    /// <summary>
    /// Сервис для чтения измеряемых сигналов и установки выходных сигналов
    /// </summary>
    public class SignalService
    {
        public Device Device { get; }

        public SignalService(Device device) => Device = device;

        /// <summary>
        /// Reads the signals and stores each value in Signal.Value; returns the last value read. A
        /// failed read, or an error code in a "DecimalWithErrorCode" signal, throws
        /// SignalServiceException and leaves the value read in Signal.Value.
        /// </summary>
        public async Task<object> GetSignalAsync(IEnumerable<Signal> signals)
        {
            var result = await Device.ReadParameters(signals);
            object value = null;
            foreach (var signal in signals)
            {
                var read = result.FirstOrDefault(item => item.Key.CommunicationParameters.Id.Equals(signal.Communication.Id));
                if (read.Key == null || read.Value == null)
                {
                    throw new SignalServiceException(signal.Name);
                }
                signal.Value = value = read.Value;
                if (signal.ValueType == "DecimalWithErrorCode" && SignalErrorAnalyzerFactory.GetInstance(signal).IsSignalError(value))
                {
                    throw new SignalServiceException(signal.Name);
                }
            }
            return value;
        }

        /// <summary>
        /// Writes the signal settings to the device.
        /// </summary>
        public async Task<ReadWriteResult> SetSignalAsync(IEnumerable<SignalSetting> signalSettings)
        {
            return await Device.WriteParameters(signalSettings);
        }
    }
}
