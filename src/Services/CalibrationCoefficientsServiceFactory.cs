namespace CalibrationUtilityTool.Services
{
    using System;
    using CommonObject;
    using Interfaces;

    /// <summary>
    /// Фабрика для создания сервиса записи или чтения калибровочных коэффициентов
    /// </summary>
    public static class CalibrationCoefficientsServiceFactory
    {
        /// <summary>
        /// Создает экземпляр класса
        /// </summary>
        /// <param name="type"> Тип калибровки </param>
        /// <param name="device"> Класс с установленным соединением с устройством </param>
        /// <returns></returns>
        public static ICalibrationCoefficientsService GetInstance(string type, Device device)
        {
            // The calibration type is matched exactly, including case and spaces.
            switch (type)
            {
                case "Container system rule":
                {
                    return new ContainerSystemCalibrationService(device);
                }
            }

            // Any type other than the case above ends in this exception, with no message.
            throw new ArgumentOutOfRangeException();
        }
    }
}
