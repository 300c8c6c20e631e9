using System;

namespace CalibrationUtilityTool.CommonObject.Exceptions
{
    /// <summary>
    /// A channel settings read or write failed; AdditionalData names the failed parameters.
    /// </summary>
    public class ChannelSettingsServiceException : Exception
    {
        public ChannelSettingsServiceException(string additionalData)
            : base("Channel settings service error")
        {
            AdditionalData = additionalData;
        }

        public string AdditionalData { get; }
    }

    /// <summary>
    /// A calibration coefficient read or write failed; AdditionalData names the coefficient.
    /// </summary>
    public class CalibrationServiceException : Exception
    {
        public CalibrationServiceException(string additionalData)
            : base("Calibration service error")
        {
            AdditionalData = additionalData;
        }

        public string AdditionalData { get; }
    }

    /// <summary>
    /// A signal read or write failed; AdditionalData tells which signal or why.
    /// </summary>
    public class SignalServiceException : Exception
    {
        public SignalServiceException(string additionalData)
            : base("Signal service error")
        {
            AdditionalData = additionalData;
        }

        public string AdditionalData { get; }
    }
}
