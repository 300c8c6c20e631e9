/*
 * Treats a signal value as an error when its text does not parse as a float, and supplies that
 * check for signals whose ValueType is "DecimalWithErrorCode".
 */
using System;
using CalibrationUtilityTool.Services.Interfaces;

namespace CalibrationUtilityTool.Services
{
	public class ContainerSystemSignalErrorsManager : ISignalErrorsAnalyzer
	{
		public bool IsSignalError(object signalValue)
		{
			float value;
			// Parsing follows the current culture's number format; a null signalValue throws
			// instead of counting as an error.
			return !float.TryParse(signalValue.ToString(), out value);
		}
	}

	public static class SignalErrorAnalyzerFactory
	{
		public static ISignalErrorsAnalyzer GetInstance(Calibration.Configuration.CalibrationTree.Signal signal)
		{
			// Any other ValueType throws; there is no fallback analyzer.
			if (signal.ValueType == "DecimalWithErrorCode")
				return new ContainerSystemSignalErrorsManager();
			throw new ArgumentOutOfRangeException();
		}
	}
}
