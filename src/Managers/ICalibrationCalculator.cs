/*
 * Calculates a channel's calibration coefficients from its check points.
 */
using System.Collections.Generic;
using Calibration.Calculation.Models;
using Calibration.Configuration.CalibrationTree;

namespace CalibrationUtilityTool.Managers
{
    public interface ICalibrationCalculator
    {
        bool CalculateCoefficients(List<CalibrationCoefficient> calibrationCoefficients, List<CheckPoint> checkPoints);
    }
}
