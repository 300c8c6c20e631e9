/*
 * Turns a list of one to three calibration coefficients into a ChannelCoefficients holder, filling
 * Coefficient1 to Coefficient3 in list order. Each entry copies the name and the maximum error as
 * text and takes its validity from IsError. Its value becomes a double rounded to the requested
 * number of decimals. Slots beyond the list's length stay null.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using Calibration.Configuration.CalibrationTree;

namespace CalibrationUtilityTool.Models
{
    public static class ChannelCoefficientsInitializer
    {
        /// <summary>
        /// Any count other than 1, 2 or 3 throws ArgumentOutOfRangeException, including an empty
        /// list. Accuracy must lie between 0 and 15, because Math.Round rejects other digit counts.
        /// </summary>
        public static ChannelCoefficients Initialize(List<CalibrationCoefficient> calibrationCoefficients, String currentChannelName, int accuracy)
        {
            switch (calibrationCoefficients.Count)
            {
                // Each value is printed with the current culture, any comma is turned into a dot,
                // and the text is parsed with the invariant culture, so both decimal separators
                // are accepted. For example, "1,23456" becomes 1.23456, and with accuracy 3 it
                // rounds to 1.235.
                case 1:
                    // IsValid comes last in every initializer because its setter builds the error
                    // text from MaxError and ChannelName, which object initializers assign in
                    // written order. The three cases differ only in how many slots they fill, so a
                    // change to how one coefficient is built must be repeated in each case.
                    return new ChannelCoefficients
                    {
                        Coefficient1 = new CalculatedCoefficient
                        {
                            Name = calibrationCoefficients[0].Name,
                            ChannelName = currentChannelName,
                            MaxError = calibrationCoefficients[0].Error.ToString(),
                            Value = Math.Round(double.Parse(calibrationCoefficients[0].Value.ToString().Replace(',', '.'),
                                                            CultureInfo.InvariantCulture),
                                                            accuracy),
                            IsValid = !calibrationCoefficients[0].IsError
                        }
                    };
                // With two coefficients, list entries 0 and 1 fill Coefficient1 and Coefficient2,
                // and Coefficient3 stays null.
                case 2:
                    return new ChannelCoefficients
                    {
                        Coefficient1 = new CalculatedCoefficient
                        {
                            Name = calibrationCoefficients[0].Name,
                            ChannelName = currentChannelName,
                            MaxError = calibrationCoefficients[0].Error.ToString(),
                            Value = Math.Round(double.Parse(calibrationCoefficients[0].Value.ToString().Replace(',', '.'),
                                                            CultureInfo.InvariantCulture),
                                                            accuracy),
                            IsValid = !calibrationCoefficients[0].IsError
                        },
                        Coefficient2 = new CalculatedCoefficient
                        {
                            Name = calibrationCoefficients[1].Name,
                            ChannelName = currentChannelName,
                            MaxError = calibrationCoefficients[1].Error.ToString(),
                            Value = Math.Round(double.Parse(calibrationCoefficients[1].Value.ToString().Replace(',', '.'),
                                                            CultureInfo.InvariantCulture),
                                                            accuracy),
                            IsValid = !calibrationCoefficients[1].IsError
                        }
                    };
                // With three coefficients, every slot is filled, and each list index equals the
                // slot number minus one.
                case 3:
                    return new ChannelCoefficients
                    {
                        Coefficient1 = new CalculatedCoefficient
                        {
                            Name = calibrationCoefficients[0].Name,
                            ChannelName = currentChannelName,
                            MaxError = calibrationCoefficients[0].Error.ToString(),
                            Value = Math.Round(double.Parse(calibrationCoefficients[0].Value.ToString().Replace(',', '.'),
                                                            CultureInfo.InvariantCulture),
                                                            accuracy),
                            IsValid = !calibrationCoefficients[0].IsError
                        },
                        Coefficient2 = new CalculatedCoefficient
                        {
                            Name = calibrationCoefficients[1].Name,
                            ChannelName = currentChannelName,
                            MaxError = calibrationCoefficients[1].Error.ToString(),
                            Value = Math.Round(double.Parse(calibrationCoefficients[1].Value.ToString().Replace(',', '.'),
                                                            CultureInfo.InvariantCulture),
                                                            accuracy),
                            IsValid = !calibrationCoefficients[1].IsError
                        },
                        Coefficient3 = new CalculatedCoefficient
                        {
                            Name = calibrationCoefficients[2].Name,
                            ChannelName = currentChannelName,
                            MaxError = calibrationCoefficients[2].Error.ToString(),
                            Value = Math.Round(double.Parse(calibrationCoefficients[2].Value.ToString().Replace(',', '.'),
                                                            CultureInfo.InvariantCulture),
                                                            accuracy),
                            IsValid = !calibrationCoefficients[2].IsError
                        }
                    };
                // Adding a fourth coefficient would need its own case here and a slot in
                // ChannelCoefficients to hold it.
                default:
                    throw new ArgumentOutOfRangeException(nameof(calibrationCoefficients.Count), calibrationCoefficients.Count, null);
            }
        }
    }
}
