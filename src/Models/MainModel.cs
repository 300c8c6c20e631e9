/*
 * What the program starts with: the device it calibrates and the command line options that the
 * steps keep as they are (-e, -p).
 */
using System.Globalization;
using System.Threading;
using CalibrationUtilityTool.Common;
using CalibrationUtilityTool.CommonObject;
using CommandLine;

namespace CalibrationUtilityTool.Models
{
    public class MainModel
    {
        public Device Device { get; set; }

        public bool IsEmbedded { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// Parses the command line; -l sets the current culture and UI culture.
        /// </summary>
        public static CommandLineOptions ParseCommandLine(string[] args)
        {
            var options = new CommandLineOptions();
            Parser.Default.ParseArguments(args, options);
            if (!string.IsNullOrEmpty(options.Localization))
            {
                var culture = new CultureInfo(options.Localization);
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = culture;
                CultureInfo.DefaultThreadCurrentCulture = culture;
                CultureInfo.DefaultThreadCurrentUICulture = culture;
            }
            return options;
        }
    }
}
