namespace CalibrationUtilityTool.Services.Interfaces
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Calibration.Configuration.CalibrationTree.Base;
    using CommonObject.Communication;
    using DeviceParameter = CommonObject.ConfigurationClasses.Parameter;

    /// <summary>
    /// Сервис чтения и записи калибровочных коэффициентов
    /// </summary>
    public interface ICalibrationCoefficientsService
    {
        Task BackupDataAsync(IEnumerable<Parameter> parameters);

        Task RestoreDataAsync(IEnumerable<Parameter> parameters);

        Task InitializeAsync(IEnumerable<Parameter> parameters);

        Task SetDataAsync(IEnumerable<Parameter> parameters);

        Task ReadDataAsync(IEnumerable<Parameter> parameters);
    }

    /// <summary>
    /// Сервис для резервного сохранения и восстановления параметров
    /// </summary>
    public interface IBackupService
    {
        Task<Dictionary<DeviceParameter, object>> SaveDataAsync(IEnumerable<Parameter> parameters);

        Task<ReadWriteResult> RestoreDataAsync(IEnumerable<Parameter> parameters);
    }

    /// <summary>
    /// Сервис для чтения и записи настроек канала
    /// </summary>
    public interface IChannelSettingsService
    {
        Task InitializeChannelSettingsAsync(IEnumerable<Parameter> parameters);

        Task BackupChannelSettingsAsync(IEnumerable<Parameter> parameters);

        Task RestoreChannelSettingsAsync(IEnumerable<Parameter> parameters);
    }

    /// <summary>
    /// Сервис инициализации параметров значениями по умолчанию
    /// </summary>
    public interface IInitializationService
    {
        Task<ReadWriteResult> InitializeAsync(IEnumerable<Parameter> parameters);
    }

    /// <summary>
    /// Определяет, является ли значение сигнала кодом ошибки
    /// </summary>
    public interface ISignalErrorsAnalyzer
    {
        bool IsSignalError(object signalValue);
    }
}
