using System;
using System.Threading;
using System.Text;
using System.ServiceModel;
using System.Management;

namespace Daldebex.Common
{
    /// <summary>
    /// Here lie the constant values.
    /// 
    /// The constant values may or may not be expanded into settings as the product becomes
    /// more complete.
    /// </summary>
    public class DaldebexConstants
    {
        #region BehaviourSettings

        /// <summary>
        /// Sets whether the demo should check the size of the files. 
        /// </summary>
        public static bool DEMO_CHECK_FILESIZE = false;

        public static bool DEMO_USE_CUTOFF = false;

        public static bool DEMO_CHECK_EXPIRY = true;

        public static String[] VALID_VIDEO_EXTENSION = { ".MTS", ".M2TS", ".MOV" };

        public static String[] VALID_OTHER_EXTENSION = { ".akey" };

        public static bool ALLOW_SEQUENCES = false;
        #endregion

        private const string DaldebexStoreURL ="http://store.vendor.example/store/product.do";

        private const string DaldebexWebsiteName = "www.vendor.example";
        private const string DaldebexWebsiteURL = "http://www.vendor.example/";

        /// <summary>
        /// Reading this property creates the Registration singleton if it does not exist yet.
        /// </summary>
        public static string StoreURL
        {
            get
            {
                return DaldebexConstants.DaldebexStoreURL + "?affiliate_id=" + Registration.getInstance().affiliateId();
            }
        }

        public static string DaldebexSiteName
        {
            get
            {
                return DaldebexConstants.DaldebexWebsiteName;
            }
        }

        public static string ShedoworxSiteURL
        {
            get
            {
                return DaldebexConstants.DaldebexWebsiteURL + "?affiliate_id=" + Registration.getInstance().affiliateId();
            }
        }

        public static String fixServiceUrl(String url)
        {
            String repl = "http://vendor.example";
            int index = url.IndexOf("/", 9);
            url = repl + url.Substring(index);
            return url;
        }

        /// <summary>
        /// The starting directory to display when user is promted for a directory
        /// </summary>
        public const String DEFAULT_TEMP_DIR = "c:\\windows\\temp";
        public const String DEFAULT_OUTPUT_DIR = "c:\\windows\\temp";

        /// <summary>
        /// Same value as TB_DAYS in Registration, which is what checkExpiration uses.
        /// </summary>
        public const int EXPIRY_DAYS = 10;
        public const int DEMO_FILE_SIZE = 52428800;
        /// <summary>
        /// 52428800 / 1024 / 1024 = 50 MB.
        /// </summary>
        public const int DEMO_FILE_SIZE_IN_MB = DEMO_FILE_SIZE / 1024 / 1024;
        /// <summary>
        /// Same value as MAX_CONVERSIONS in Registration, which is what actually limits the trial.
        /// </summary>
        public const int DEMO_FILE_NUM_CONVERSIONS = 20;
        public const bool ALLOW_MOV_FILES = true;

        /// <summary>
        /// Constants for the columns in the JobQueue Table.
        /// This separates what is actually displayed (VISIBLE columns) from what is actually stored (INVISIBLE)
        /// columns.
        /// </summary>
        public const int COL_CONVERTCHECK = 0;
        public const int COL_FILENAME = 1;
        public const int COL_DURATION = 2;
        public const int COL_TRIMMED = 3;
        public const int COL_PROGRESS = 4;

        public const int OUTPUT_FORMAT_WMV = 0; //"WMV";
        public const int OUTPUT_FORMAT_AVI = 1; //"AVI";
        public const int OUTPUT_FORMAT_MOV = 2; //"MOV";
        public const int OUTPUT_FORMAT_YOUTUBE = 3; //"YOU";
        public const int OUTPUT_FORMAT_AVCHD = 4;

        public const int OUTPUT_RESOLUTION_SAME = 0;
        public const int OUTPUT_RESOLUTION_720 = 1;
        public const int OUTPUT_RESOLUTION_540 = 2;
        public const int OUTPUT_RESOLUTION_1080 = 3;

        public const int DEFAULT_AFFILIATE_ID = 1;

        #region Verbose Feedback

        public const int DEINTERLACING_TYPE_NONE = 0;
        public const int DEINTERLACING_TYPE_FAST = 1;
        public const int DEINTERLACING_TYPE_MOTIONDETECTIOn = 2;

        /// <summary>
        /// Sets the demo clip cutoff time.
        /// </summary>
        public const int DEMO_CUTOFF_SIZE_MS = 10000;
        #endregion

        #region JobConstants
        /// <summary>
        /// Table name for column created specifically for the separate of jobs on the same file
        /// </summary>
        public const String SEQUENCE = "Sequence";

        /// <summary>
        /// Constant displayed to user for the case when no job is being performed.
        /// </summary>
        public const String NOT_STARTED = "Not Started";

        /// <summary>
        /// Constant displayed to user immediately after the conversion has been accepter.
        /// </summary>
        public const String PREPARING = "Preparing";

        /// <summary>
        /// Constant displayed to user for the sections immediately before and after the script creation
        /// stage.
        /// </summary>
        public const String CONVERTING = "Converting";

        /// <summary>
        /// Constant displayed to user after the complete job has finished.
        /// </summary>
        public const String COMPLETED = "Completed";

        public const String QUEUED = "Queued";

        /// <summary>
        /// Sets the email address to be used in the event of help being needed.
        /// </summary>
        public const String SUPPORT_EMAIL = "support@vendor.example";
        public const String OFFLINE_SUPPORT_EMAIL = "offline@vendor.example";

        public const int AUDIO_FORMAT_UNKNOWN = 0;
        public const int AUDIO_FORMAT_AC3 = 1;
        public const int AUDIO_FORMAT_WAV = 2;
        public const int AUDIO_FORMAT_LPCM = 3;
        public const int AUDIO_FORMAT_ADPCM = 4;
        #endregion


        #region Directory Strings

        public const String APPDATA_FOLDER = "\\DaldeBex\\SmartConverter";

        #endregion


        public enum OutputDirectoryType { SAME_AS_SOURCE, PROMPT_USER, SPECIFIC_DIRECTORY };

        /// <summary>
        /// Text block for support reports. It creates the Registration singleton if it does not
        /// exist yet.
        /// </summary>
        public static string getSystemInfo()
        {
            StringBuilder sbVal = new StringBuilder();
            sbVal.Append("=========================== System Details ========================\n");

            Registration _reg = Registration.getInstance();
            if (_reg.isRegistered())
            {
                sbVal.Append("Registered To: ").Append(_reg.Customer.FullName).Append(" (").Append(_reg.Customer.EmailAddress).Append(")").Append("\n");
            }
            else
            {
                sbVal.Append("** Unregistered Version **").Append("\n");
            }
            Version vi = BuildInfo.getVersionInfo();
            sbVal.Append("Product: ").Append(BuildInfo.getProductName()).Append("\n");
            sbVal.Append("Version: ").Append(vi.Major).Append(".").Append(vi.Minor).Append(" (Rev ").Append(vi.MajorRevision).Append(".").Append(vi.MinorRevision).Append(")").Append("\n");
            sbVal.Append("OS: ").Append(Environment.OSVersion.ToString()).Append("\n");
            sbVal.Append("Processors: ").Append(getProcessors()).Append("\n");
            sbVal.Append("Culture <" ).Append(Thread.CurrentThread.CurrentCulture).Append("> UI Culture <").Append(Thread.CurrentThread.CurrentUICulture).Append(">\n");
            return sbVal.ToString();
        }

        /// <summary>
        /// Each processor entry ends with a comma, including the last. A WMI failure appends the
        /// exception message after any entries already gathered.
        /// </summary>
        private static String getProcessors()
        {
            ManagementObjectSearcher searcher = null;
            ManagementObjectCollection collection = null;
            String processors = "";
            try
            {
                searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Processor");
                collection = searcher.Get();
                foreach (ManagementObject mo in collection)
                {
                    processors = processors + mo["Description"] + " (" + mo["CurrentClockSpeed"] + "Mhz:" + mo["AddressWidth"] + "bit),";
                    mo.Dispose();
                }
            }
            catch(Exception e) 
            {
                processors = processors + "Exception: " + e.Message;
            }
            finally
            {
                if (collection != null)
                {
                    collection.Dispose();
                }
                if (searcher != null)
                {
                    searcher.Dispose();
                }
            }
            return processors;
        }
    }
}
