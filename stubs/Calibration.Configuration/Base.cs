// Stand-in for the maker's calibration tree library (Calibration.Configuration), which is not to
// be had: the common base of every device parameter in the tree.
using System.Xml.Serialization;
using Calibration.Configuration.Communications;

namespace Calibration.Configuration.CalibrationTree.Base
{
    public class Parameter
    {
        public string Name { get; set; }

        /// <summary>Current, default and backed-up values; typed in the XML with xsi:type.</summary>
        public virtual object Value { get; set; }
        public object DefaultValue { get; set; }
        public object BackupValue { get; set; }

        /// <summary>How the device's registers read: a <see cref="DataTypes.ConfigValueType"/> name, "UInteger", "Float" or "DecimalWithErrorCode".</summary>
        public string ValueType { get; set; }

        [XmlElement(typeof(ModbusCommunication))]
        public Communication Communication { get; set; }
    }
}
