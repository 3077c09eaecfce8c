// Stand-in for this project: the FENROTOR_World licence library that the plug-in's
// Licensing.LicenseManager and AcaDbCommands.CheckLicense call. Written from those callers only.
// No licence server is reachable here, so the check ALWAYS refuses: it returns one fixed refusal
// text whatever the key, options, date or trial. Nothing (setting, key, environment variable,
// file or class) changes that.
using System;

namespace FENROTOR_World
{
    /// <summary>What LicenseManager.Activate fills in before NewLicense.</summary>
    public class LicenseOptions
    {
        public string iCode;
        public string ProductName;
        public Version ProductVersion;
        public object AcadAppCOM;
        public string SpecialKey;
        public int TrialLimit;
        public License.TrialMode TrialMode;
        public string AppPath;
    }

    public class License
    {
        public enum TrialMode
        {
            CHECKLICENSE
        }

        /// <summary>The only state this stand-in ever returns.</summary>
        private const string Refused = "Not licensed";

        private License()
        {
        }

        public static License NewLicense(LicenseOptions options, string applicationName)
        {
            return new License();
        }

        /// <summary>Always refuses: returns the fixed refusal text and sets the count to 0.</summary>
        public string CheckLicenseOrTrial(bool showDialog, ref int count, bool startTrial)
        {
            count = 0;
            return Refused;
        }
    }
}
