// Stand-in for the maker's calibration tree library (Calibration.Configuration): where a
// parameter lives on the device.
using System.Xml.Serialization;

namespace Calibration.Configuration.Communications
{
    public class Communication
    {
        [XmlAttribute]
        public int Id { get; set; }
    }

    public class ModbusCommunication : Communication
    {
        [XmlAttribute]
        public ushort Register { get; set; }

        /// <summary>Number of 16-bit registers.</summary>
        [XmlAttribute]
        public uint Length { get; set; }

        [XmlAttribute]
        public ModbusReadCommand ModbusReadCommand { get; set; }

        [XmlAttribute]
        public ModbusWriteCommand ModbusWriteCommand { get; set; }
    }

    public enum ModbusReadCommand
    {
        ReadOutputRegisters
    }

    public enum ModbusWriteCommand
    {
        PresetMultipleRegisters
    }
}

namespace Calibration.Configuration.DataTypes
{
    public enum ConfigValueType
    {
        uint8_T,
        uint16_T,
        uint32_T,
        float32_T
    }
}
