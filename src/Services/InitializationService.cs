/*
 * Resets parameters to their defaults and sends them all to the device in one WriteParameters
 * call, returning that call's status instead of throwing on a failed write.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Calibration.Configuration.CalibrationTree.Base;
using CalibrationUtilityTool.CommonObject;
using CalibrationUtilityTool.CommonObject.Communication;
using CalibrationUtilityTool.Services.Interfaces;

namespace CalibrationUtilityTool.Services
{
	public class InitializationService : IInitializationService
	{
		public Device Device { get; }

		public InitializationService(Device device)
		{
			Device = device;
		}

		public async Task<ReadWriteResult> InitializeAsync(IEnumerable<Parameter> parameters)
		{
			foreach (var parameter in parameters)
			{
				// Defaults are set in memory first, so parameters show them even if the device
				// write then fails.
				parameter.Value = parameter.DefaultValue;
			}
			return await Device.WriteParameters(parameters);
		}
	}
}
