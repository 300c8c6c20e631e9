namespace CalibrationUtilityTool.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using CommonObject;
    using CommonObject.Communication;
    using CommonObject.Exceptions;
    using Config.Logging;
    using Interfaces;
    using Calibration.Configuration.CalibrationTree.Base;

    /// <summary>
    /// Сервис для чтения и записи параметров
    /// </summary>
    public class ChannelSettingsService : IChannelSettingsService
    {
        /// <summary>
        /// Сервис для инициализации канала
        /// </summary>
        public IInitializationService InitializationService { get; set; }

        /// <summary>
        /// Сервис для чтения и сохранения резервной копии параметров
        /// </summary>
        public IBackupService BackupService { get; set; }

        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="device"> Класс с установленным соединением с устройством </param>
        public ChannelSettingsService(Device device)
        {
            InitializationService = new InitializationService(device);
            BackupService = new BackupService(device);
        }

        /// <summary>
        /// Выполняет инициализацию настроек канала
        /// </summary>
        /// <param name="parameters"> Список параметров для записи </param>
        /// <returns></returns>
        public async Task InitializeChannelSettingsAsync(IEnumerable<Parameter> parameters)
        {
            // Starts empty so that a fully successful write throws nothing.
            string failedParameters = "";
            try
            {
                var result = await InitializationService.InitializeAsync(parameters);
                // Any status but Ok collects the parameters that were not written.
                if (result.Status != ReadWriteStatus.Ok)
                {
                    failedParameters = result.GetFailedParameterList();
                }

            }
            catch (Exception)
            {
                // Any exception, including a failure in reading the result, becomes an exception
                // with an empty message. The original exception is not kept.
                throw new ChannelSettingsServiceException("");
            }

            // Thrown after the try block so that this exception is not caught and replaced by the
            // empty-message catch above.
            if (!string.IsNullOrEmpty(failedParameters))
            {
                throw new ChannelSettingsServiceException(failedParameters);
            }
        }

        /// <summary>
        /// Выполняет сохранение резервной копии параметров канала
        /// </summary>
        /// <param name="parameters"> Список параметров для сохранения </param>
        /// <returns></returns>
        public async Task BackupChannelSettingsAsync(IEnumerable<Parameter> parameters)
        {
            string failedParameters;

            try
            {
                var result = await BackupService.SaveDataAsync(parameters);
                // A null value in the result means the read failed. The names of those parameters
                // are joined one per line to form the error message.
                failedParameters = string.Join("\n", result.Where(item => item.Value == null).Select(item => item.Key.Name).ToList());
            }
            catch (Exception)
            {
                throw new ChannelSettingsServiceException("");
            }

            // If any read failed, the backup is reported as failed, even though BackupValue has
            // already been set for the parameters that were read.
            if (!string.IsNullOrEmpty(failedParameters))
            {
                throw new ChannelSettingsServiceException(failedParameters);
            }
        }

        /// <summary>
        /// Выполняет восстановление резервной копии параметров канала
        /// </summary>
        /// <param name="parameters"> Список парамтеров для записи </param>
        /// <returns></returns>
        public async Task RestoreChannelSettingsAsync(IEnumerable<Parameter> parameters)
        {
            string failedParameters = "";

            try
            {
                var result = await BackupService.RestoreDataAsync(parameters);
                if (result.Status != ReadWriteStatus.Ok)
                {
                    failedParameters = result.GetFailedParameterList();
                }
                else
                {
                    // The success branch only logs what was written. parameter.Value.ToString()
                    // throws on a null value, and the catch below then turns that into an
                    // empty-message error.
                    var info = "";
                    foreach (var parameter in result.UpdatedParameters)
                    {
                        info = info + parameter.Name + ": " + parameter.Value.ToString() + "|";
                    }

                    JalmenexLogging.LogDebugMessage(GetType(), nameof(RestoreChannelSettingsAsync), result.Status.ToString(), info, "");
                }
            }
            catch (Exception)
            {
                throw new ChannelSettingsServiceException("");
            }

            // This check sits outside the try for the same reason as in
            // InitializeChannelSettingsAsync.
            if (!string.IsNullOrEmpty(failedParameters))
            {
                throw new ChannelSettingsServiceException(failedParameters);
            }
        }
    }
}
