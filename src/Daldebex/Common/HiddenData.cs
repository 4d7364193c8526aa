using System;
using System.Globalization;
using Microsoft.Win32;

namespace Daldebex.Common
{
    public enum HIDDEN_VALUE { REGO };

    /// <summary>
    /// A second copy of the trial state, kept apart from the settings in the current user's
    /// registry, under the company and product keys that Registration names.
    /// </summary>
    public class HiddenData
    {
        private const string KEY_PATH = "Software\\DaldeBex\\SmartConverter";
        private const string DATE_VALUE = "DT";
        private const string VERSION_VALUE = "VN";

        private VLog logger;

        public HiddenData(VLog logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Exactly the ticks that setHiddenDate stored, or MinValue when there are none.
        /// </summary>
        public DateTime getHiddenDate()
        {
            long ticks;
            if (Int64.TryParse(getValue(DATE_VALUE), NumberStyles.None, CultureInfo.InvariantCulture, out ticks))
            {
                return new DateTime(ticks);
            }
            return DateTime.MinValue;
        }

        public void setHiddenDate(DateTime date)
        {
            setValue(DATE_VALUE, date.Ticks.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Empty when the value has never been set.
        /// </summary>
        public string getHiddenString(HIDDEN_VALUE which)
        {
            return getValue(which.ToString()) ?? "";
        }

        public void setHiddenString(HIDDEN_VALUE which, string value)
        {
            setValue(which.ToString(), value);
        }

        /// <summary>
        /// True when the recorded version is older than the running one, which is then recorded.
        /// A first run records the running version and answers false.
        /// </summary>
        public bool isOlderVersion()
        {
            Version running = BuildInfo.getVersionInfo();
            string recorded = getValue(VERSION_VALUE);
            Version version;
            bool older = recorded != null && Version.TryParse(recorded, out version) && version < running;
            if (recorded == null || older)
            {
                logger.log("Recording version " + running + " over <" + recorded + ">");
                setValue(VERSION_VALUE, running.ToString());
            }
            return older;
        }

        private string getValue(string name)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KEY_PATH))
                {
                    return key == null ? null : key.GetValue(name) as string;
                }
            }
            catch (Exception e)
            {
                logger.log("Cannot read hidden value " + name, e);
                return null;
            }
        }

        private void setValue(string name, string value)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KEY_PATH))
                {
                    key.SetValue(name, value);
                }
            }
            catch (Exception e)
            {
                logger.log("Cannot write hidden value " + name, e);
            }
        }
    }
}
