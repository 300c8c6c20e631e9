/*
 * Keeps a backup of channel calibration parameters on the parameter objects themselves.
 * SaveDataAsync reads the current values from the device and stores each one in the matching
 * parameter's BackupValue. RestoreDataAsync copies BackupValue back into Value and writes the
 * parameters to the device. Restore therefore depends on an earlier save over the same parameter
 * objects. Both methods log a debug line of value pairs.
 */
namespace CalibrationUtilityTool.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using CommonObject;
    using CommonObject.Communication;
    using Config.Logging;
    using Interfaces;
    using Calibration.Configuration.CalibrationTree.Base;
    using DeviceParameter = CommonObject.ConfigurationClasses.Parameter;

    /// <summary>
    /// Сервис для резервного сохранения и восстановления параметров канала
    /// </summary>
    public class BackupService : IBackupService
    {
        /// <summary>
        /// Класс с установленным соединением
        /// </summary>
        public Device Device { get; }

        public BackupService(Device device) => Device = device;

        /// <summary>
        /// Сохранет резервные копии калибровочных коэффициентов
        /// </summary>
        /// <param name="parameters"> Список параметров </param>
        /// <returns></returns>
        public async Task<Dictionary<DeviceParameter, object>> SaveDataAsync(IEnumerable<Parameter> parameters)
        {
            var result = await Device.ReadParameters(parameters);

            foreach (var readParameter in result)
            {
                // A read entry is matched to its input parameter by communication Id, and a
                // parameter with no matching entry keeps whatever BackupValue it already had.
                // Example: a read entry with Id 5 and value 12.3 sets BackupValue 12.3 on the
                // parameter whose Communication.Id is 5.
                var parameter = parameters.FirstOrDefault(e => e.Communication.Id.Equals(readParameter.Key.CommunicationParameters.Id));
                if (parameter != null)
                {
                    parameter.BackupValue = readParameter.Value;
                }
            }

            var info = "";
            foreach (var readParameter in result)
            {
                var parameter = parameters.FirstOrDefault(e => e.Communication.Id.Equals(readParameter.Key.CommunicationParameters.Id));
                info = info + readParameter.Value?.ToString() + "(r): " + parameter.BackupValue?.ToString() + "(b) |";
            }

            JalmenexLogging.LogDebugMessage(GetType(), "RestoreDataAsync", string.Empty, info, "");

            return result;
        }

        /// <summary>
        /// Восстанавливает резервные копии коэффициентов
        /// </summary>
        /// <param name="parameters"> Список параметров </param>
        /// <returns></returns>
        public async Task<ReadWriteResult> RestoreDataAsync(IEnumerable<Parameter> parameters)
        {
            foreach (var item in parameters)
            {
                // Value is overwritten with BackupValue before the write, so the write below is
                // handed the saved values. A null BackupValue is copied as null.
                item.Value = item.BackupValue;
            }

            var info = "";
            foreach (var item in parameters)
            {
                info = info + item.Value?.ToString() + "(w): " + item.BackupValue?.ToString() + "(b)|";
            }

            JalmenexLogging.LogDebugMessage(GetType(), nameof(RestoreDataAsync), string.Empty, info, "");

            return await Device.WriteParameters(parameters);
        }
    }
}
