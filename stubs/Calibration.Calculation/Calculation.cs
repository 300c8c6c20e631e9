// Stand-in for the maker's calculation library (Calibration.Calculation), which is not to be had:
// least-squares fits of nominal Y on measured X, an offset for one coefficient, else a polynomial.
using System;
using System.Collections.Generic;
using System.Linq;
using Calibration.Calculation.Models;

namespace Calibration.Calculation
{
    /// <summary>One algorithm for each coefficient count: an offset (Y = X + c0), or 2 or 3 polynomial terms.</summary>
    public enum TypeAlgorithm
    {
        Constant = 1,
        Linear = 2,
        Quadratic = 3
    }

    public class CalibrationCalculationException : Exception
    {
        public CalibrationCalculationException(string message) : base(message)
        {
        }
    }
}

namespace Calibration.Calculation.Models
{
    public class CheckPoint
    {
        /// <summary>Measured value.</summary>
        public double X { get; set; }

        /// <summary>Nominal value.</summary>
        public double Y { get; set; }
    }

    public class CalculationResult
    {
        /// <summary>Polynomial coefficients, constant term first.</summary>
        public double[] CalibrationCoeffsArray { get; set; }
    }
}

namespace Calibration.Calculation.Factories
{
    public interface ICalibrationAlgorithm
    {
        CalculationResult Calculate(List<CheckPoint> checkPoints);
    }

    public static class AlgorithmFactory
    {
        public static ICalibrationAlgorithm GetInstance(TypeAlgorithm type)
        {
            return new PolynomialFit((int)type);
        }
    }

    public class PolynomialFit : ICalibrationAlgorithm
    {
        private int Terms { get; }

        public PolynomialFit(int terms)
        {
            Terms = terms;
        }

        /// <summary>
        /// One term corrects an offset, Y = X + c0, whose least-squares value is the mean of Y - X.
        /// More terms solve the normal equations (sum x^(i+j)) c = (sum y x^i) by Gaussian elimination.
        /// </summary>
        public CalculationResult Calculate(List<CheckPoint> checkPoints)
        {
            if (checkPoints == null || checkPoints.Count < Terms)
            {
                throw new CalibrationCalculationException($"{Terms} coefficient(s) need at least {Terms} point(s).");
            }
            if (checkPoints.Select(point => point.X).Distinct().Count() < Terms)
            {
                throw new CalibrationCalculationException("The measured values cannot determine the coefficients.");
            }
            if (Terms == 1)
            {
                return new CalculationResult { CalibrationCoeffsArray = new[] { checkPoints.Average(point => point.Y - point.X) } };
            }
            var n = Terms;
            var a = new double[n, n + 1];
            foreach (var point in checkPoints)
            {
                for (var i = 0; i < n; i++)
                {
                    for (var j = 0; j < n; j++)
                    {
                        a[i, j] += Math.Pow(point.X, i + j);
                    }
                    a[i, n] += point.Y * Math.Pow(point.X, i);
                }
            }
            for (var col = 0; col < n; col++)
            {
                var pivot = Enumerable.Range(col, n - col).OrderByDescending(r => Math.Abs(a[r, col])).First();
                for (var k = 0; k <= n; k++)
                {
                    var t = a[col, k]; a[col, k] = a[pivot, k]; a[pivot, k] = t;
                }
                for (var r = 0; r < n; r++)
                {
                    if (r == col) continue;
                    var f = a[r, col] / a[col, col];
                    for (var k = col; k <= n; k++)
                    {
                        a[r, k] -= f * a[col, k];
                    }
                }
            }
            return new CalculationResult
            {
                CalibrationCoeffsArray = Enumerable.Range(0, n).Select(i => a[i, n] / a[i, i]).ToArray()
            };
        }
    }
}
