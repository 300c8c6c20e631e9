using System.Collections.Generic;
using System.Linq;
using Parameter = CalibrationUtilityTool.CommonObject.ConfigurationClasses.Parameter;

namespace CalibrationUtilityTool.CommonObject.Communication
{
    /// <summary>
    /// Outcome of a write of several parameters to the device.
    /// </summary>
    public enum ReadWriteStatus
    {
        /// <summary>Every parameter was written (also when there was none).</summary>
        Ok,

        /// <summary>Some parameters were written, others were not.</summary>
        SomethingWriten,

        /// <summary>Nothing was written and the device refused at least one parameter.</summary>
        ValueNotWriten,

        /// <summary>Nothing was written because no value could be converted to its registers.</summary>
        DataError,

        /// <summary>The device did not answer.</summary>
        ConnectionError
    }

    /// <summary>
    /// What a write did: its status, the parameters written and the names of those that were not.
    /// </summary>
    public class ReadWriteResult
    {
        private readonly List<string> _failedParameters;

        public ReadWriteResult(ReadWriteStatus status, List<Parameter> updatedParameters, IEnumerable<string> failedParameters)
        {
            Status = status;
            UpdatedParameters = updatedParameters ?? new List<Parameter>();
            _failedParameters = failedParameters?.ToList() ?? new List<string>();
        }

        public ReadWriteStatus Status { get; }

        /// <summary>
        /// The parameters written, each with its Name and the Value written.
        /// </summary>
        public List<Parameter> UpdatedParameters { get; }

        /// <summary>
        /// Names of the parameters that were not written, one per line.
        /// </summary>
        public string GetFailedParameterList()
        {
            return string.Join("\n", _failedParameters);
        }
    }
}
