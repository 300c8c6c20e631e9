/*
 * Options read by Command Line Parser: -e/--embedded is a flag that is false by default, and
 * -p/--password and -l/--localization take strings that stay null when omitted.
 */
using CommandLine;

namespace CalibrationUtilityTool.Common {
    public class CommandLineOptions {
        [Option('e', "embedded", DefaultValue = false)]
        public bool IsEmbedded { get; set; }

        [Option('p', "password")]
        public string Password { get; set; }

        [Option('l', "localization")]
        public string Localization { get; set; }
    }
}
