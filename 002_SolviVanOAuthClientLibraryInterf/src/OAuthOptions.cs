/*
 * Per-call settings for the authorisation flow. Default is one shared instance, so changing its
 * fields affects everything that uses it. DeviceName falls back to the machine name stripped to
 * letters, digits, underscore and hyphen, or to a fixed label when nothing remains. The other
 * settings are public fields with preset values.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SolviVan.OAuthClientLibrary.Interfaces
{
    public enum ForceCAPTCHADisplayMode
    {
        Off,
        Immediate,
        SecurityCheck
    }


    public class OAuthOptions
    {
        private string _deviceName;

        public static readonly OAuthOptions Default = new OAuthOptions();

        private static readonly Regex _machineNameRegex = new Regex("[^a-z0-9_-]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static string AutomaticDeviceName
        {
            get
            {
                // For example, the machine name "Dev Box.01" becomes "DevBox01"; a name made only
                // of stripped characters falls back to "Desktop (Default)".
                string automaticDeviceName = _machineNameRegex.Replace(System.Environment.MachineName, string.Empty);
                return !string.IsNullOrWhiteSpace(automaticDeviceName) ? automaticDeviceName : "Desktop (Default)";
            }
        }
        public string DeviceName
        {
            get
            {
                // A blank assigned name is ignored, and the automatic name is then computed again
                // on each read.
                return (!string.IsNullOrWhiteSpace(_deviceName) ? _deviceName : AutomaticDeviceName);
            }

            set
            {
                _deviceName = value;
            }
        }

        public TimeSpan SolviVanConnectionTimeout = TimeSpan.FromSeconds(15);

        public string StoragePartition = string.Empty;

        public string UserAgent = "Contoso.OAuthClient.NET";

        public CultureInfo Culture = null;

        public OAuthOptions()
        {
        }

        public bool ForceUserInteraction;

        
        public string EmailAddress = string.Empty;
                
        public string TemplateName = string.Empty;        

        public bool SupressUserInteraction;
        
        public string CAPTCHATheme = string.Empty;

        public ForceCAPTCHADisplayMode ForceCAPTCHADisplay = ForceCAPTCHADisplayMode.Off;
        
        public string EmailTemplateName =string.Empty;
    }
}
