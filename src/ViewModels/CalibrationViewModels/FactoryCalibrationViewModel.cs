using CalibrationUtilityTool.Localization.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CalibrationUtilityTool.Models;
using Calibration.Configuration.CalibrationTree.Base;
using Calibration.Configuration.CalibrationTree;
using CalibrationUtilityTool.Managers;
using System.Threading.Tasks;
using CalibrationUtilityTool.DataTypes;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using System.Text;
using CalibrationUtilityTool.CommonResources.ViewModel;
using CalibrationUtilityTool.CommonObject;

namespace CalibrationUtilityTool.ViewModels.CalibrationViewModels
{
    [POCOViewModel]
    public class FactoryCalibrationViewModel : CalibrationStepViewModel
    {
        // Модели
        private CalibrationTreeSelector CalibrationTreeSelector { get; }
        // Выбранное средство измерений
        private Sensor SensorTCJ { get; }
        // Текущий обрабатываемый канал
        private string CurrentChannelName { get; set; }
        // Калибруемый канал
        private string SelectedChannel { get; }
        // Номер обрабатываемой калибровочной точки текущего канала
        private int CurrentCalibrationPointIndex { get; set; } = 0;

        /// <summary>
        /// Тип обслуживания
        /// </summary>
        private string CalibrationServiceType
        {
            get
            {
                return CalibrationTreeSelector.GetCalibrationServiceType();
            }
        }

        /// <summary>
        /// Список настроек канала
        /// </summary>
        private List<ChannelSetting> ChannelSettings
        {
            get
            {
                // This is re-read from the tree on every access and is not cached, so its value
                // follows CurrentChannelName.
                return CalibrationTreeSelector.GetChannelSettings(SensorTCJ, CurrentChannelName);
            }
        }

        /// <summary>
        /// Таблица калибровочных коэффициентов
        /// </summary>
        private List<CalibrationCoefficient> CalibrationCoefficients
        {
            get
            {
                return CalibrationTreeSelector.GetCalibrationCoefficients(SensorTCJ, CurrentChannelName);
            }
        }

        /// <summary>
        /// Текущий канал
        /// </summary>
        private Channel CurrentChannel
        {
            get
            {
                return CalibrationTreeSelector.GetCurrentChannel(SensorTCJ, CurrentChannelName);
            }
        }

        /// <summary>
        /// Текущая калибровочная точка
        /// </summary>
        private CalibrationPoint CurrentCalibrationPoint 
        {
            get 
            {
                // The indexer throws if CurrentCalibrationPointIndex is past the end of the
                // channel's point list.
                return CurrentChannel.CalibrationAlgorithm.CalibrationPoints[CurrentCalibrationPointIndex];
            }
        }

        // Список каналов
        private List<string> ChannelsList
        {
            get
            {
                return CalibrationTreeSelector.GetChannelsList(SensorTCJ, SelectedChannel);
            }
        }

        // Диалоговое окно с анализом мгновенного значения выходного сигнала, измеренного на непоправленном канале.
        public IDialogService SignalErrorDialogService { get { return this.ParentViewModel.ServiceContainer.GetService<IDialogService>("SignalErrorDialogService"); } }
        // Диалоговое окно с выводом окна измерения мгновенного значения выходного сигнала, измеренного на непоправленном канале, и окна записи значения в файл.
        public IDialogService WaitingProcessDialogService { get { return this.ParentViewModel.ServiceContainer.GetService<IDialogService>("MeasuringProcessDialogService"); } }
        /// <summary>
        /// Выдержка времени перед измерением
        /// </summary>
        private int Timeout
        {
            get
            {
                return CalibrationTreeSelector.GetTimeout(ChannelSettings);
            }
        }
        /// <summary>
        /// Тип измеряемого сигнала
        /// </summary>
        private Signal Signal 
        {
            get
            {
                return CalibrationTreeSelector.GetSignal(SensorTCJ, CurrentChannelName);
            }
        }
        /// <summary>
        /// Контрольные точки
        /// </summary>
        private List<Calibration.Calculation.Models.CheckPoint> CheckPoints
        {
            get
            {
                return CalibrationTreeSelector.GetCheckPoints(SensorTCJ, CurrentChannelName);
            }
        }
        // Ключ алгоритма для нахождения метода интерполяции
        private Calibration.Calculation.TypeAlgorithm AlgorithmType 
        {
            get 
            {
                return CalibrationTreeSelector.GetTypeAlgorithm(SensorTCJ, CurrentChannelName);
            }
        }

        // Найдет ли откалиброванный хоть один канал
        private bool AreCalibratedChannelsExist { get; set; } = false;
        // Устанавливаемое устройство
        private Device Device { get; }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="parentViewModel">Родительская ViewModel</param>
        /// <param name="selectedSensor">Выбранное средство измерений</param>
        /// <param name="selectedChannel">Измерительный канал</param>
        /// <param name="selectedCalibrationCase">Вариант использования калибратора</param>
        protected FactoryCalibrationViewModel(MainWindowViewModel parentViewModel, Sensor selectedSensor, string selectedChannel, string selectedCalibrationCase)
        {
            /// Устанавливаем значения параметров класса
            this.ParentViewModel = parentViewModel;
            // The flag stays true while the steps run. Only Cancel or the no-channel-calibrated
            // branch clear it; on success it stays set into signal checking.
            this.ParentViewModel.CalibratorInProgress = true;
            this.Device = ParentViewModel.Model.Device;
            this.CalibrationTreeSelector = new CalibrationTreeSelector(Device.CalibrationTree, IOType.Inputs);
            this.SensorTCJ = selectedSensor;
            this.SelectedChannel = selectedChannel;
            // FirstOrDefault gives null when there are no channels, and in that case the
            // calibration loop does nothing.
            this.CurrentChannelName = this.ChannelsList.FirstOrDefault();
            // The shared Restorer must be initialized before any step runs, because Cancel relies
            // on it to undo changes for this sensor and channel.
            Restorer.GetInstance().Initialize(ParentViewModel.Model.Device, IOType.Inputs, selectedSensor, selectedChannel);
        }

        /// <summary>
        /// Статический метод для создания instance описывающего данную viewmodel
        /// </summary>
        public static FactoryCalibrationViewModel Create(MainWindowViewModel parentViewModel, Sensor selectedSensor, string selectedChannel, string selectedCalibrationCase)
        {
            // ViewModelSource creates the POCO proxy that [POCOViewModel] needs, which is why the
            // constructor is protected and instances come from here.
            return ViewModelSource.Create(() => new FactoryCalibrationViewModel(parentViewModel, selectedSensor, selectedChannel, selectedCalibrationCase));
        }

        /// <summary>
        /// Метод для начала выполнения калибровки
        /// </summary>
        /// <returns></returns>
        public async Task DoCalibration()
        {
            await CalibrateTCJ();
        }

        /// <summary>
        /// Калибровка TCJ
        /// </summary>
        /// <returns></returns>
        private async Task CalibrateTCJ()
        {
            /// Перебор каналов, требующих калибровки
            foreach (var channel in ChannelsList)
            {
                // Every derived property (settings, coefficients, signal, timeout, check points,
                // algorithm) reads CurrentChannelName on each access, so assigning it here
                // switches all of them to this channel.
                CurrentChannelName = channel;
                // Инициализация калибровки на канале
                if (!await PrepareChannelForCalibration())
                {
                    // Cancel restores through the shared Restorer and returns to the settings
                    // view. The remaining channels are not processed.
                    await Cancel();
                    return;
                }
                // Every point of the channel is measured in turn; the index goes back to 0 once the
                // coefficients are calculated after the last one, which ends this loop.
                do
                {
                    // Калибровка на канале
                    if (!await StartCalibrationAsync())
                    {
                        await Cancel();
                        return;
                    }
                    // Расчитываем коэффициенты после получения последнего сигнала 
                    if(!IsNextCalibrationPointExist()) 
                    {
                        // Запуск процесса расчета коэффициентов
                        if (!await CalculateCoefficientsOnChannel())
                        {
                            await Cancel();
                            return;
                        }
                        // Обнуляем индекс калиброваочной точки
                        CurrentCalibrationPointIndex = 0;
                    }
                    // Иначе переходим к следующей 
                    else 
                    {
                        CurrentCalibrationPointIndex++;
                    }
                }
                while (CurrentCalibrationPointIndex != 0);
            }
            // Coefficients are written to the device only after the loop finishes. Any earlier
            // failure returns through Cancel, so nothing reaches this write step in that case.
            await SetCoefficients();
            // Вести окно с проверкой сигнала
            if (AreCalibratedChannelsExist)
            {
                // The applying dialog uses the Timeout of the last channel handled by
                // SetCoefficients, because CurrentChannelName was left on that channel.
                var vm = ApplyingCoefficientsViewModel.Create(this.Timeout);
                WaitingProcessDialogService.ShowDialog(new List<UICommand>(), Resources.ApplyingCoefficientsProcessTitle, vm);
                ParentViewModel.CalibrationStepContentControl = SignalCheckingViewModel.Create(this.ParentViewModel, SensorTCJ, SelectedChannel);
            }
            else
            {
                this.ParentViewModel.CalibratorInProgress = false;
                this.ParentViewModel.CalibrationStepContentControl = this.ParentViewModel.SettingsViewModel;
            }
        }

        /// <summary>
        /// Метод для прерывания калибровки
        /// </summary>
        /// <returns></returns>
        public async Task Cancel()
        {
            // Для отмены установки варианта использования: МС + ИК, сделан вызов Restore()
            await Restore();
            this.ParentViewModel.CalibratorInProgress = false;
            this.ParentViewModel.CalibrationStepContentControl = this.ParentViewModel.SettingsViewModel;
        }

        /// <summary>
        /// Перезаписывает восстанавливаемые параметры канала по таблице Restore
        /// </summary>
        private async Task Restore()
        {
            await Restorer.GetInstance().Restore();
        }

        /// <summary>
        /// Подготовка канала для измерения
        /// </summary>
        /// <returns></returns>
        private async Task<bool> PrepareChannelForCalibration()
        {
            /// Создание резервной копии выбранного канала
            if (!await BackupChannel())
            {
                return false;
            }
            /// Инициализация канала с измерительным каналом
            if (!await InitializeChannel())
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Определить существует ли следующая калибровочная точка
        /// </summary>
        /// <returns></returns>
        private bool IsNextCalibrationPointExist()
        {
            // The current point is compared with the last entry of the channel's point list, so
            // this returns false only when the index sits on the final point. An empty point list
            // makes the indexer throw here.
            return this.CurrentCalibrationPoint != this.CurrentChannel.CalibrationAlgorithm.CalibrationPoints[this.CurrentChannel.CalibrationAlgorithm.CalibrationPoints.Count - 1];
        }

        /// <summary>
        /// Запуск калибровки
        /// </summary>
        /// <returns></returns>
        private async Task<bool> StartCalibrationAsync()
        {
            /// Получение значения Y калибровочной точки из конфигурационного файла (номинальное значение выход. сигнала, указанное в св-ве)
            /// и запись в eeprom current value
            if (!GetYValue())
            {
                return false;
            }
            /// Считывание значения Х (выходного сигнала с непоправленного канала устройства) и запись в eeprom current value
            if (!await GetXValue())
            {
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Создание резервной копии параметров канала
        /// </summary>
        /// <returns></returns>
        private async Task<bool> BackupChannel()
        {
            // для создания резервной копии канала используется CalibrationBackuper
            CalibrationBackuper calibrationBackuper = CalibrationBackuper.Create(Device, CurrentChannelName, CalibrationServiceType);
            // Резервное копирование всех настроек канала
            try
            {
                // Any exception is turned into a notification and a false result and is not
                // rethrown. The coefficient backup is not attempted if this step fails.
                await calibrationBackuper.BackupChannelSettings(ChannelSettings);
            }
            catch(Exception)
            {
                // Показать уведомление об ошибке
                await ShowErrorNotification();
                return false;
            }
            // Резервное копирование таблицы коэффициентов
            try
            {
                // Here the backuper's own result is returned, so a false from it stops calibration
                // just like an exception does.
                return await calibrationBackuper.BackupCalibrationCoefficients(CalibrationCoefficients);
            }
            catch(Exception)
            {
                // Показать уведомление об ошибке
                await ShowErrorNotification();
                return false;
            }
        }

        /// <summary>
        /// Инициализация канала
        /// </summary>
        /// <returns></returns>
        private async Task<bool> InitializeChannel()
        {
            // Для инициализации канала используется CalibrationInitializer
            CalibrationInitializer calibrationInitializer = CalibrationInitializer.Create(Device, CurrentChannelName, CalibrationServiceType);
            // Инициализация всех настроек канала
            try
            {
                await calibrationInitializer.InitializeChannelSettings(ChannelSettings);
            }
            catch(Exception)
            {
                // Показать уведомление об ошибке
                await ShowErrorNotification();
                return false;
            }
            // Обнуление таблицы коэффициентов
            try
            {
                // Coefficients are cleared only after settings were initialized. If settings
                // initialization failed, this step is skipped.
                await calibrationInitializer.InitializeCalibrationCoefficients(CalibrationCoefficients);
            }
            catch(Exception)
            {
                // Показать уведомление об ошибке
                await ShowErrorNotification();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Запись в eeprom current value Y
        /// </summary>
        /// <returns></returns>
        private bool GetYValue()
        {
            // Сохранение в таблице коэффициентов Y
            CalibrationCoefficients[CurrentCalibrationPointIndex].YValue = CurrentChannel.CalibrationAlgorithm.CalibrationPoints[CurrentCalibrationPointIndex].Value;
            // Always succeeds. The nominal Y of the current point is copied into the coefficient
            // entry with the same index, so both lists must have at least
            // CurrentCalibrationPointIndex + 1 entries.
            return true;
        }

        /// <summary>
        /// Запись в eeprom current value Х
        /// </summary>
        /// <returns></returns>
        private async Task<bool> GetXValue()
        {
            return await ProcessSignal();
        }

        /// <summary>
        /// Метод для получения сигнала
        /// </summary>
        /// <returns></returns>
        private async Task<bool> ProcessSignal()
        {
            SignalErrorViewModel signalErrorViewModel = null;
            // The measurement is retried as long as the error dialog is closed without cancelling.
            // The method returns true on the first successful measurement.
            do
            {
                var waitingProcessViewModel = MeasuringProcessViewModel.Create(GetSignalOnChannel, Timeout);
                WaitingProcessDialogService.ShowDialog(new List<UICommand>(), Resources.MeasuringSignalProcessTitle, waitingProcessViewModel);
                if (waitingProcessViewModel.FuncResult)
                    return true;
                else
                {
                    // With no measured value there is nothing to show in the error dialog, so this
                    // returns false without restoring the channel here. The caller's Cancel then
                    // performs the restore.
                    if (Signal.Value == null)
                        return false;
                    else
                    {
                        signalErrorViewModel = SignalErrorViewModel.Create(Signal.Value.ToString());
                        SignalErrorDialogService.ShowDialog(new List<UICommand>(), Resources.Error, signalErrorViewModel);
                    }
                }
            }
            while (!signalErrorViewModel.IsCanceled);
            // Отменить изменения, если нажата кнопка "Отмена"
            CalibrationRestorer calibrationRestorer = CalibrationRestorer.Create(Device, CurrentChannelName, CalibrationServiceType);
            // Reached only when the user cancels the error dialog. Settings are restored before
            // the coefficient table, mirroring the backup order.
            await calibrationRestorer.RestoreChannelSettings(ChannelSettings);
            await calibrationRestorer.RestoreCalibrationCoefficients(CalibrationCoefficients);
            return false;
        }

        /// <summary>
        /// Метод для измерения сигнала (установка вариантов использований мс + ик + установка кодов)
        /// </summary>
        /// <returns></returns>
        private async Task<bool> GetSignalOnChannel()
        {
            // Обращение к менеджеру, ответственному за измерения
            CalibrationSignalMeasurer calibrationMeasurer = CalibrationSignalMeasurer.Create(this.Device, SensorTCJ, CurrentChannelName, IOType.Inputs);
            // The channel is given Timeout to settle before reading. The same value is passed to
            // the progress dialog that runs this function.
            await Task.Delay(this.Timeout);
            // Запись Х в таблицу коэффициентов
            return await calibrationMeasurer.GetSignal(Signal, this.CalibrationCoefficients, this.CurrentCalibrationPointIndex, Scaling.ScalingType.None);
        }

        /// <summary>
        /// Метод для запуска процесса расчета коэффициентов на текущем канале
        /// </summary>
        /// <returns></returns>
        private async Task<bool> CalculateCoefficientsOnChannel()
        {
            // The algorithm type chosen for the current channel selects the interpolation used by
            // the calculator.
            CalibrationCalculator calibrationCalculator = CalibrationCalculator.Create(CurrentChannelName, AlgorithmType);
            // A false result means the coefficient table could not be computed from the measured
            // points and check points.
            if (!calibrationCalculator.CalculateCoefficients(CalibrationCoefficients, CheckPoints))
            {
                // вывести окно сообщения об ошибке
                ParentViewModel.NotificationService.CreateCustomNotification(new NotificationViewModel(Resources.NotificationCalculationErrorTitle, Resources.NotificationCalculationErrorMessage, false)).ShowAsync();
                // отменить изменения, если была ошибка
                CalibrationRestorer calibrationRestorer = CalibrationRestorer.Create(Device, CurrentChannelName, CalibrationServiceType);
                // The channel's settings and coefficients are put back before reporting failure.
                // The caller then also runs Cancel.
                await calibrationRestorer.RestoreChannelSettings(ChannelSettings);
                await calibrationRestorer.RestoreCalibrationCoefficients(CalibrationCoefficients);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Показать сообщение об ошибке попытки инициализации
        /// </summary>
        /// <returns></returns>
        private async Task ShowErrorNotification()
        {
            // ShowAsync is not awaited, so the notification appears while the caller goes on to
            // return false.
            ParentViewModel.NotificationService.CreateCustomNotification(new NotificationViewModel(Resources.NotificationInitializeErrorTitle, Resources.NotificationInitializeErrorMessage, false)).ShowAsync();
        }

        /// <summary>
        /// Установить коэффициенты в уо для каждого канала
        /// </summary>
        /// <returns></returns>
        private async Task SetCoefficients()
        {
            List<string> calibratedChannels = new List<string>();
            List<string> errorChannels = new List<string>();
            foreach (var channel in ChannelsList)
            {
                // задаем текущий канал
                this.CurrentChannelName = channel;
                // This is reset for each channel so that one channel's errors do not affect the
                // next.
                bool areCoefficientsNotError = true; 
                CalibrationSetter calibrationSetter = CalibrationSetter.Create(Device, CurrentChannelName, CalibrationServiceType);
                CalibrationRestorer calibrationRestorer = CalibrationRestorer.Create(Device, CurrentChannelName, CalibrationServiceType);
                foreach(var coef in this.CalibrationCoefficients) 
                {
                    // A channel qualifies only if no coefficient has IsError set. A single flagged
                    // coefficient sends the whole channel to the error list, and an empty
                    // coefficient list leaves the flag true.
                    areCoefficientsNotError &= !coef.IsError;
                }
                if (areCoefficientsNotError)
                {
                    // записывание новых коэффициентов
                    if (await calibrationSetter.SetCalibrationCoefficients(CalibrationCoefficients))
                    {
                        // This flag picks the next screen. If no channel was written, the user
                        // goes back to the settings view instead of signal checking.
                        this.AreCalibratedChannelsExist = true;
                        calibratedChannels.Add(this.CurrentChannelName);
                    }
                    else{
                        // отмена изменений если была ошибка
                        errorChannels.Add(this.CurrentChannelName);
                        // A failed write is recorded and the coefficients are restored for this
                        // channel only. The other channels are still processed.
                        await calibrationRestorer.RestoreCalibrationCoefficients(CalibrationCoefficients);
                    }
                }
                else
                {
                    // отмена изменений если обнаружили ошибку
                    errorChannels.Add(this.CurrentChannelName);
                    // A channel with flagged coefficients is never written. Its coefficient table
                    // is restored instead.
                    await calibrationRestorer.RestoreCalibrationCoefficients(CalibrationCoefficients);
                }
            }
            // Each calibrated channel becomes one line of the message, for example "- A" and "- B"
            // on separate lines.
            if (calibratedChannels.Any()) 
            {
                StringBuilder channellist = new StringBuilder();
                foreach (var channel in calibratedChannels)
                {
                    channellist.AppendLine($"- {channel}");
                }
                // This message is formatted with the channel list and the device name.
                ParentViewModel.NotificationService.CreateCustomNotification(new NotificationViewModel(Resources.NotificationSetCoefficientsSuccessTitle, string.Format(Resources.NotificationSetCoefficientsSuccessMessage, channellist, Device.DeviceName), true)).ShowAsync();
            }
            // Success and error notifications can both be shown when some channels were written
            // and others failed.
            if (errorChannels.Any())
            {
                StringBuilder errorlist = new StringBuilder();
                foreach (var channel in errorChannels)
                {
                    errorlist.AppendLine($"- {channel}");
                }
                // This message is formatted with the channel list only.
                ParentViewModel.NotificationService.CreateCustomNotification(new NotificationViewModel(Resources.NotificationSetCoefficientsErrorTitle, string.Format(Resources.NotificationSetCoefficientsErrorMessage, errorlist), false)).ShowAsync();
            }
        }
    }
}
