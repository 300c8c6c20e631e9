// Stand-in for the maker's calibration tree library (Calibration.Configuration), which is not to
// be had: the device's calibration tree, read from XML with XmlSerializer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Calibration.Configuration.CalibrationTree.Base;
using Calibration.Configuration.CalibrationTree.Calibration;
using Calibration.Configuration.CalibrationTree.CommonSettings;
using Calibration.Configuration.CalibrationTree.ContainerSystem;
using Calibration.Configuration.CalibrationTree.EnumerationItems;

namespace Calibration.Configuration.CalibrationTree
{
    public class CalibrationTree
    {
        public SensorsSection Inputs { get; set; }
        public SensorsSection Outputs { get; set; }
        public MainTimeout MainTimeout { get; set; }

        public static CalibrationTree Load(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return (CalibrationTree)new XmlSerializer(typeof(CalibrationTree)).Deserialize(stream);
            }
        }
    }

    public class SensorsSection
    {
        public string Name { get; set; }
        public List<Sensor> Sensors { get; set; }
    }

    public class Sensor
    {
        public string FullName { get; set; }
        public string SensorName { get; set; }
        public string Unit { get; set; }
        public int Accuracy { get; set; }
        public string ReferenceSignalImagePath { get; set; }
        public string MeasuringSignalImagePath { get; set; }
        public List<Channel> Channels { get; set; }
    }

    public class Channel
    {
        public ChannelName ChannelName { get; set; }
        public Signal Signal { get; set; }

        [XmlArrayItem(typeof(ChannelSetting)), XmlArrayItem(typeof(SignalSetting))]
        public List<ChannelSetting> Settings { get; set; }

        public CalibrationAlgorithm CalibrationAlgorithm { get; set; }
        public ScalingParameters Scaling { get; set; }
    }

    /// <summary>
    /// How a channel's signal maps to the sensor's units: Type names the scaling ("None",
    /// "LinearCharacteristic", "Resistance"); a line through (MinSignal, MinValue) and (MaxSignal,
    /// MaxValue), or a resistance thermometer with resistance R0 at 0 degrees.
    /// </summary>
    public class ScalingParameters
    {
        [XmlAttribute]
        public string Type { get; set; }
        [XmlAttribute]
        public double MinSignal { get; set; }
        [XmlAttribute]
        public double MaxSignal { get; set; }
        [XmlAttribute]
        public double MinValue { get; set; }
        [XmlAttribute]
        public double MaxValue { get; set; }
        [XmlAttribute]
        public double R0 { get; set; }
    }

    public class Signal : Parameter
    {
    }

    public class ChannelSetting : Parameter
    {
        /// <summary>What the setting is for, e.g. "Timeout" (ms to wait before a measurement).</summary>
        public string Type { get; set; }
    }

    public class SignalSetting : ChannelSetting
    {
    }

    public class CalibrationPoint
    {
        [XmlAttribute]
        public double Value { get; set; }
    }

    public class CalibrationCoefficient : Parameter
    {
        public double XValue { get; set; }
        public double YValue { get; set; }

        /// <summary>The current Value is what was set on the device; a new Value clears it.</summary>
        public bool WasSet { get; set; }

        public override object Value
        {
            get => base.Value;
            set
            {
                base.Value = value;
                WasSet = false;
            }
        }

        /// <summary>The largest allowed distance of Value from DefaultValue.</summary>
        public double Error { get; set; }

        [XmlIgnore]
        public bool IsError => Math.Abs(Convert.ToDouble(Value) - Convert.ToDouble(DefaultValue)) > Error;

        [XmlElement(typeof(ContainerSystemParameter))]
        public AccessRule AccessRule { get; set; }
    }

    public class AccessRule
    {
        /// <summary>Names the service that reads and writes the coefficient, e.g. "Container system rule".</summary>
        [XmlAttribute]
        public string Type { get; set; }
    }
}

namespace Calibration.Configuration.CalibrationTree.Calibration
{
    public class CalibrationAlgorithm
    {
        /// <summary>A Calibration.Calculation.TypeAlgorithm name.</summary>
        public string Type { get; set; }
        public List<CalibrationPoint> CalibrationPoints { get; set; }
        public List<CalibrationCoefficient> CalibrationCoefficients { get; set; }
    }
}

namespace Calibration.Configuration.CalibrationTree.CommonSettings
{
    public class MainTimeout
    {
        /// <summary>Milliseconds.</summary>
        public int Value { get; set; }
    }
}

namespace Calibration.Configuration.CalibrationTree.EnumerationItems
{
    using System.Xml.Serialization;

    public class ChannelName
    {
        [XmlAttribute]
        public string FullName { get; set; }
    }
}

namespace Calibration.Configuration.CalibrationTree.ContainerSystem
{
    using System.Xml.Serialization;

    public class ContainerSystemParameter : AccessRule
    {
        [XmlIgnore]
        public object Value { get; set; }
        public AccessParameter AccessParameter { get; set; }
    }

    public class AccessParameter
    {
        public AccessCode AccessCode { get; set; }
    }

    public class AccessCode
    {
        [XmlAttribute]
        public int Param1 { get; set; }
        [XmlAttribute]
        public int Param2 { get; set; }
        [XmlAttribute]
        public int Param3 { get; set; }
    }
}
