namespace CalibrationUtilityTool.ViewModels.CalibrationViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Threading.Tasks;
    using Calibration.Configuration.CalibrationTree;
    using CommonObject;
    using CommonResources.ViewModel;
    using DataTypes;
    using DevExpress.Mvvm;
    using DevExpress.Mvvm.DataAnnotations;
    using DevExpress.Mvvm.POCO;
    using Localization.Properties;
    using Managers;
    using Models;


    /// <summary>
    /// Отображает сохраненные коэффициенты в виде таблицы
    /// </summary>
    [POCOViewModel]
    public class ViewCalibrationCoefficientsViewModel
    {

        /// <summary>
        /// Таблица с коэффициентами
        /// </summary>
        public virtual DataTable CalibrationParameters { get; protected set; }

        /// <summary>
        /// Флаг отобраражения окна
        /// </summary>
        public virtual bool IsVisible { get; set; }


        /// <summary>
        /// Текущий воьмодель главного окна
        /// </summary>
        private MainWindowViewModel ParentViewModel { get; }

        /// <summary>
        /// Текущее имя канала
        /// </summary>
        private string CurrentChannelName { get; set; }

        /// <summary>
        /// Дерево выбора коэффициентов для канала
        /// </summary>
        private CalibrationTreeSelector CalibrationTreeSelector { get; }

        /// <summary>
        /// Тип калибровочной процедуры
        /// </summary>
        private string CalibrationServiceType => CalibrationTreeSelector.GetCalibrationServiceType();

        /// <summary>
        /// Выбранные сенсоры для чтения коэффициентов
        /// </summary>
        private IEnumerable<Sensor> Sensors => CalibrationTreeSelector.GetSensors();

        /// <summary>
        /// Класс с установленным соединением
        /// </summary>
        private Device Device { get; }

        /// <summary>
        /// Тип выхода
        /// </summary>
        private IOType IoType { get; }

        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="parentViewModel"> Текущий воьмодель главного окна </param>
        /// <param name="ioType"> Тип выхода </param>
        protected ViewCalibrationCoefficientsViewModel(MainWindowViewModel parentViewModel, IOType ioType)
        {
            ParentViewModel = parentViewModel;
            IoType = ioType;
            Device = ParentViewModel.Model.Device;

            CalibrationTreeSelector = new CalibrationTreeSelector(Device.CalibrationTree, IoType);
        }


        /// <summary>
        /// Создает viewModel
        /// </summary>
        /// <param name="parentViewModel"> Текущий воьмодель главного окна </param>
        /// <param name="ioType"> Тип выхода </param>
        /// <returns></returns>
        public static ViewCalibrationCoefficientsViewModel Create(MainWindowViewModel parentViewModel, IOType ioType)
        {
            return ViewModelSource.Create(() => new ViewCalibrationCoefficientsViewModel(parentViewModel, ioType));
        }


        /// <summary>
        /// Выполняет инициализацию
        /// </summary>
        /// <returns></returns>
        public async Task GetTable()
        {
            // CalibrationParameters is replaced only once the whole table is built, so the grid
            // never binds to a half-filled table.
            CalibrationParameters = await CreateTable();
        }


        /// <summary>
        /// Создает таблицу
        /// </summary>
        /// <returns></returns>
        private async Task<DataTable> CreateTable()
        {
            var table = new DataTable();

            InitColumns(table);
            await InitRows(table);

            return table;
        }


        /// <summary>
        /// Инициализирует столбцы
        /// </summary>
        /// <param name="table"> Таблица </param>
        private void InitColumns(DataTable table)
        {
            // The channel name column goes first; later cells are addressed by the same
            // Resources.Channels caption.
            table.Columns.AddRange(new[] { new DataColumn(Resources.Channels) });

            foreach (var sensor in Sensors)
            {
                // Column headers come from the first channel of each sensor, so every channel of
                // that sensor is assumed to have the same coefficient names. A sensor with no
                // channels adds no column.
                foreach (var calibrationCoefficient in sensor.Channels.FirstOrDefault()?.CalibrationAlgorithm.CalibrationCoefficients ?? Enumerable.Empty<CalibrationCoefficient>())
                {
                    // The header is "SensorName CoefficientName", for example "S1 Offset".
                    // InitRows rebuilds this same string to find the cell, so the two formats must
                    // stay identical.
                    table.Columns.Add(new DataColumn(sensor.SensorName + " " + calibrationCoefficient.Name));
                }
            }

            // Every column is read-only, so the table only displays values.
            foreach (DataColumn column in table.Columns)
            {
                column.ReadOnly = true;
            }
        }

        /// <summary>
        /// Инициализирует строки
        /// </summary>
        /// <param name="table"> Таблица </param>
        /// <returns></returns>
        private async Task InitRows(DataTable table)
        {
            // Rows follow the channels of the first sensor; channels that exist only in other
            // sensors get no row, and with no sensor there is no row at all.
            foreach (var rowChannel in Sensors?.FirstOrDefault()?.Channels ?? Enumerable.Empty<Channel>())
            {
                var newRow = table.NewRow();
                // CurrentChannelName is state shared with ReadChannel, so it must be set before
                // the sensor loop below reads each sensor.
                CurrentChannelName = rowChannel.ChannelName.FullName;

                newRow[Resources.Channels] = CurrentChannelName;

                foreach (var sensor in Sensors)
                {
                    // On the first failed read the method stops. Rows added so far stay and the
                    // current row is dropped; the error is already shown to the user.
                    if (!await ReadChannel(sensor))
                    {
                        return;
                    }

                    // The channel is matched by full name. If this sensor lacks it, its cells stay
                    // empty.
                    var channel = sensor.Channels.FirstOrDefault(chan => chan.ChannelName.FullName == CurrentChannelName);
                    foreach (var calibrationCoefficient in channel?.CalibrationAlgorithm.CalibrationCoefficients ?? Enumerable.Empty<CalibrationCoefficient>())
                    {
                        newRow[sensor.SensorName + " " + calibrationCoefficient.Name] = calibrationCoefficient.Value.ToString();
                    }
                }
                table.Rows.Add(newRow);
            }
        }

        /// <summary>
        /// Читает коэффициенты в канале
        /// </summary>
        /// <param name="sensor"> Сенсор </param>
        /// <returns></returns>
        private async Task<bool> ReadChannel(Sensor sensor)
        {
            // A new reader is created for each sensor and channel pair; it targets the channel in
            // CurrentChannelName.
            var reader = CalibrationReader.Create(Device, CurrentChannelName, CalibrationServiceType);
            try
            {
                // A sensor that lacks the channel has nothing to read.
                var calibrationCoefficients = CalibrationTreeSelector.GetCalibrationCoefficients(sensor, CurrentChannelName);
                await reader.ReadCalibrationCoefficients(calibrationCoefficients ?? Enumerable.Empty<CalibrationCoefficient>());
            }
            catch (Exception)
            {
                await ShowErrorNotification();
                return false;
            }

            return true;
        }


        /// <summary>
        /// Отображает нотификацию с сообдением об ошибке
        /// </summary>
        /// <returns></returns>
        private async Task ShowErrorNotification()
        {
            // ShowAsync is not awaited, so the read loop ends without waiting for the user to
            // dismiss the notification.
            ParentViewModel.NotificationService.CreateCustomNotification(new NotificationViewModel(
                Resources.NotificationInitializeErrorTitle, Resources.NotificationInitializeErrorMessage, false)).ShowAsync();
        }
    }
}
