/*
 * Looks up what the calibration steps need in the inputs or outputs section of the calibration
 * tree, as picked by the IOType given at construction. Sensors are matched by FullName and
 * channels by their full name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calibration.Calculation;
using Calibration.Calculation.Models;
using Calibration.Configuration.CalibrationTree;
using CalibrationUtilityTool.DataTypes;
using CalibrationUtilityTool.Localization.Properties;
using CalibrationUtilityTool.Scaling;

namespace CalibrationUtilityTool.Models
{
    public class CalibrationTreeSelector
    {
        private CalibrationTree CalibrationTree { get; }

        private SensorsSection Section { get; }

        public CalibrationTreeSelector(CalibrationTree calibrationTree, IOType ioType)
        {
            CalibrationTree = calibrationTree;
            Section = ioType == IOType.Inputs ? calibrationTree.Inputs : calibrationTree.Outputs;
        }

        public IEnumerable<Sensor> GetSensors()
        {
            return Section.Sensors;
        }

        /// <summary>
        /// Only the chosen channel, or all channels of the sensor when "all channels" was picked.
        /// </summary>
        public List<string> GetChannelsList(Sensor sensor, string selectedChannel)
        {
            if (selectedChannel != Resources.AllChannels)
            {
                return new List<string> { selectedChannel };
            }
            return FindSensor(sensor)?.Channels.Select(channel => channel.ChannelName.FullName).ToList();
        }

        /// <summary>
        /// The access rule type of the section's first coefficient; null when it has none.
        /// </summary>
        public string GetCalibrationServiceType()
        {
            return Section.Sensors.FirstOrDefault()?.Channels.FirstOrDefault()?.CalibrationAlgorithm
                .CalibrationCoefficients.FirstOrDefault()?.AccessRule.Type;
        }

        public Channel GetCurrentChannel(Sensor sensor, string channelName)
        {
            return FindSensor(sensor)?.Channels.FirstOrDefault(channel => channel.ChannelName.FullName == channelName);
        }

        public List<ChannelSetting> GetChannelSettings(Sensor sensor, string channelName)
        {
            return GetCurrentChannel(sensor, channelName)?.Settings;
        }

        /// <summary>
        /// The settings other than the signal setting, which SetSignal writes itself.
        /// </summary>
        public List<ChannelSetting> GetChannelSettingsToInitializeForOutputs(Sensor sensor, string channelName)
        {
            return GetChannelSettings(sensor, channelName)?.Where(setting => !(setting is SignalSetting)).ToList();
        }

        public List<ChannelSetting> GetBackupedChannelSettings(Sensor sensor, string channelName)
        {
            return GetChannelSettings(sensor, channelName)?.Where(setting => setting.BackupValue != null).ToList();
        }

        public List<CalibrationCoefficient> GetCalibrationCoefficients(Sensor sensor, string channelName)
        {
            return GetCurrentChannel(sensor, channelName)?.CalibrationAlgorithm.CalibrationCoefficients;
        }

        public List<CalibrationCoefficient> GetBackupedCalibrationCoefficients(Sensor sensor, string channelName)
        {
            return GetCalibrationCoefficients(sensor, channelName)?.Where(coefficient => coefficient.BackupValue != null).ToList();
        }

        /// <summary>
        /// The main timeout plus the sum of the "Timeout" settings, in milliseconds.
        /// </summary>
        public int GetTimeout(List<ChannelSetting> channelSettings)
        {
            var channelTimeout = channelSettings.FindAll(setting => setting.Type == "Timeout")
                .Select(setting => Convert.ToInt32(setting.Value)).Sum();
            return CalibrationTree.MainTimeout.Value + channelTimeout;
        }

        public Signal GetSignal(Sensor sensor, string channelName)
        {
            return GetCurrentChannel(sensor, channelName)?.Signal;
        }

        public SignalSetting GetSignalSetting(Sensor sensor, string channelName)
        {
            return GetChannelSettings(sensor, channelName)?.OfType<SignalSetting>().FirstOrDefault();
        }

        /// <summary>
        /// Pairs calibration point i with the measured X and nominal Y stored in coefficient i.
        /// </summary>
        public List<CheckPoint> GetCheckPoints(Sensor sensor, string channelName)
        {
            var algorithm = GetCurrentChannel(sensor, channelName).CalibrationAlgorithm;
            return algorithm.CalibrationPoints.Select((point, i) => new CheckPoint
            {
                X = algorithm.CalibrationCoefficients[i].XValue,
                Y = algorithm.CalibrationCoefficients[i].YValue
            }).ToList();
        }

        public TypeAlgorithm GetTypeAlgorithm(Sensor sensor, string channelName)
        {
            return (TypeAlgorithm)Enum.Parse(typeof(TypeAlgorithm), GetCurrentChannel(sensor, channelName).CalibrationAlgorithm.Type);
        }

        public ScalingType GetScalingType(Sensor sensor, string channelName)
        {
            var scaling = GetCurrentChannel(sensor, channelName).Scaling;
            return scaling == null ? ScalingType.None : (ScalingType)Enum.Parse(typeof(ScalingType), scaling.Type);
        }

        public string GetCalibrationImagePath(Sensor sensor, string calibrationCase)
        {
            return calibrationCase == Resources.ReferenceSignalCase ? sensor.ReferenceSignalImagePath : sensor.MeasuringSignalImagePath;
        }

        public int GetAccuracy(Sensor sensor)
        {
            return FindSensor(sensor)?.Accuracy ?? 0;
        }

        private Sensor FindSensor(Sensor sensor)
        {
            return Section.Sensors.FirstOrDefault(s => s.FullName == sensor.FullName);
        }
    }
}
