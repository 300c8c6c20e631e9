namespace CalibrationUtilityTool.CommonObject.ConfigurationClasses
{
    /// <summary>
    /// A parameter as read from or written to the device: its name, where it lives and its value.
    /// </summary>
    public class Parameter
    {
        public string Name { get; set; }

        public Calibration.Configuration.Communications.Communication CommunicationParameters { get; set; }

        public object Value { get; set; }
    }
}
