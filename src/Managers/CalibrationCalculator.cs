/*
 * Computes calibration coefficient values for one channel from measured check points, using an
 * algorithm picked by its type, and writes them into the caller's coefficient list. Calculation
 * failures are logged with the channel name and reported as a false result; nothing is thrown to
 * the caller. Instances are built through Create, which uses DevExpress ViewModelSource to produce
 * the generated POCO view model subclass, so the constructor stays protected.
 */
using System;
using System.Collections.Generic;
using Calibration.Calculation;
using Calibration.Calculation.Factories;
using Calibration.Calculation.Models;
using Calibration.Configuration.CalibrationTree;
using Calibration.Configuration.CalibrationTree.Base;
using CalibrationUtilityTool.CommonObject.Exceptions;
using CalibrationUtilityTool.Config.Logging;
using CalibrationUtilityTool.Localization.Properties;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;

namespace CalibrationUtilityTool.Managers {
    [POCOViewModel]
    public class CalibrationCalculator : ICalibrationCalculator {
        #region Properties

        private string CurrentChannelName { get; }

        private TypeAlgorithm AlgorithmType { get; }

        #endregion

        #region Constructors

        protected CalibrationCalculator(string currentChannelName, TypeAlgorithm algorithmType) {
            CurrentChannelName = currentChannelName;
            AlgorithmType = algorithmType;
        }

        #endregion

        #region Static methods

        public static CalibrationCalculator Create(string currentChannelName, TypeAlgorithm algorithmType) {
            return ViewModelSource.Create(() => new CalibrationCalculator(currentChannelName, algorithmType));
        }

        #endregion

        #region Methods

        /// <summary>
        /// The caller's list is filled by position, with element i taking
        /// CalibrationCoeffsArray[i], so the algorithm's array must have at least as many entries
        /// as the list. If it is shorter, the index throws, the generic catch logs it and the
        /// method returns false, but the coefficients before that index keep their new values.
        /// </summary>
        public bool CalculateCoefficients(List<CalibrationCoefficient> calibrationCoefficients,
            List<CheckPoint> checkPoints) {
            var thisType = GetType();
            var isSuccess = false;
            try {
                var calculationResult = AlgorithmFactory
                    .GetInstance(AlgorithmType)
                    .Calculate(checkPoints);
                for (var i = 0; i < calibrationCoefficients.Count; i++) {
                    calibrationCoefficients[i].Value = Convert.ToDouble(calculationResult.CalibrationCoeffsArray[i]);

                    // A coefficient that reports IsError after its value is assigned is only
                    // logged with its own error text; the loop goes on and the method still
                    // returns true.
                    if (calibrationCoefficients[i].IsError) {
                        JalmenexLogging.LogErrorException(thisType, "CalculateCoefficients",
                            string.Format(Resources.CalibrationCalculationError, calibrationCoefficients[i].Name,
                                CurrentChannelName, calibrationCoefficients[i].Error) + "\n", new Exception(),
                            string.Empty);
                    }
                }
                isSuccess = true;
            }
            catch (CalibrationCalculationException ex) {
                // Both catch blocks log the same message, so a calculation exception and any other
                // failure look alike in the log except for the exception itself.
                JalmenexLogging.LogErrorException(thisType, "CalculateCoefficients",
                    string.Format(Resources.CalibrationCalculationUnknownError) + "\n", ex, ex.Message);
            }
            catch (Exception ex) {
                JalmenexLogging.LogErrorException(thisType, "CalculateCoefficients",
                    string.Format(Resources.CalibrationCalculationUnknownError) + "\n", ex, ex.Message);
            }

            return isSuccess;
        }

        #endregion
    }
}
