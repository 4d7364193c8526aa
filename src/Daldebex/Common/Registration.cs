/*
 * Decides whether the product runs as a trial, as expired, as tampered or as registered, and keeps
 * that state in application settings plus a HiddenData store. The single instance from getInstance
 * runs every check in its constructor: MAC addresses are read first, then checkExpiration compares
 * three stored dates and the conversion count, then any saved activation text is decrypted and
 * parsed, and last the hash of a bundled library is checked. Any tamper result forces the expired
 * and unregistered state. activateProduct and deactivateProduct rewrite the saved text and restart
 * the trial. The ServerComms region sends startup and usage messages to the vendor in the
 * background.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Xml;
using System.Globalization;
using System.Management;
using System.Reflection;

namespace Daldebex.Common
{
    class Registration
    {
        private const string REGISTRY_PRODUCT_KEY = "SmartConverter";
        private const string REGISTRY_COMPANY_KEY = "DaldeBex";
        private const string NOTE_KEY = "ANOTE";
        private const string NOTE_MESSAGE = "Please don't tamper with the registry values, it will break VoltaicHD.";
        private const string EXPIRATION_DATE_KEY = "CUSTOMER_UUI";
        private const string LAST_RUN_DATE_KEY = "PRODUCT_UUI";
        private const string ACTIVATION_KEY = "SCP_REGY";
        private const string AFFILIATE_KEY = "AFFILIATE_ID";
        private const string CONVERSION_KEY = "VIDEO_UUI";
        private const int TB_DAYS = 10;
        private const int MAX_CONVERSIONS = 20;

        /// <summary>
        /// Stays null until the constructor sets either a placeholder or the parsed customer;
        /// extractDetails treats null or missing name/email as not registered.
        /// </summary>
        private CustomerDetails customerDetails;
        /// <summary>
        /// Set by checkExpiration, decConversionRemaining and tamper results; isExpired ignores it
        /// once the product is registered.
        /// </summary>
        private bool isVoltaicExpired = false;
        private bool isVoltaicRegistered = false;
        /// <summary>
        /// Once true, the end of the constructor forces expired and unregistered regardless of the
        /// other checks.
        /// </summary>
        private bool isVoltaicTampered = false;
        /// <summary>
        /// Whole days left in the trial; only set on first run or when DEMO_CHECK_EXPIRY is on and
        /// the dates are consistent, otherwise it keeps its default of 0.
        /// </summary>
        private int daysRemaining;
        private string errorMessage;

        /// <summary>
        /// Invariant formats so the version number in an activation package parses the same under
        /// every culture.
        /// </summary>
        private static CultureInfo Invc = CultureInfo.InvariantCulture;
        private static NumberFormatInfo nfi =
          (NumberFormatInfo)Invc.GetFormat(typeof(NumberFormatInfo));
        private static DateTimeFormatInfo dfi =
          (DateTimeFormatInfo)Invc.GetFormat(typeof(DateTimeFormatInfo));

        private static Registration instance = null;

        private Random random = new Random();

        /// <summary>
        /// Sent with activation details and server requests; extractRegistration can overwrite it
        /// from a registration package.
        /// </summary>
        private int affiliate_id = 1;

        /// <summary>
        /// All adapter MACs (not just network ones), filled before extractDetails because
        /// extractRegistration matches the package's addresses against this list.
        /// </summary>
        private List<String> mac_addresses_to_check;

        /// <summary>
        /// Builds a flat array of alternating names and values, e.g. "ProductName", name,
        /// "ProductVersion", full version, then one "mac-address" pair per address. Copying the
        /// list into an array keeps that order.
        /// </summary>
        public string[] activationDetails()
        {
            List<String> details = new List<String>();

            details.Add("ProductName");
            details.Add(BuildInfo.getProductName());
            log("ProductName: " + BuildInfo.getProductName());

            details.Add("ProductVersion");
            details.Add(BuildInfo.getFullVersionString());
            log("ProductVersion: " + BuildInfo.getFullVersionString());

            details.Add("RegistrationVersion");
            details.Add("2.0");
            log("RegistrationVersion: 2.0");

            details.Add("affiliate_id");
            details.Add(Convert.ToString(affiliate_id));

            List<String> macs_list = getMACAddresses(true);
            foreach (String s in macs_list)
            {
                details.Add("mac-address");
                details.Add(s);
            }

            String[] retval = new String[details.Count];
            int i = 0;
            foreach (String s in details)
            {
                retval[i++] = s;
            }
            return retval;
        }

        /// <summary>
        /// Same data as activationDetails but with pipe separators built into the name entries and
        /// the short version string, so joining the array gives a single
        /// "ProductName|X|ProductVersion|Y|..." line for offline activation.
        /// </summary>
        public string[] activationDetailsForOffline()
        {
            List<String> details = new List<String>();
            details.Add("ProductName|");
            details.Add(BuildInfo.getProductName());
            details.Add("|ProductVersion|");
            details.Add(BuildInfo.getShortVersionString());
            details.Add("|RegistrationVersion|");
            details.Add("2.0");
            details.Add("|affiliate_id|");
            details.Add(Convert.ToString(affiliate_id));

            List<String> macs_list = getMACAddresses(true);
            foreach (String s in macs_list)
            {
                details.Add("|mac-address|");
                details.Add(s);
            }
            String[] retval = new String[details.Count];
            int i = 0;
            foreach (String s in details)
            {
                retval[i++] = s;
            }
            return retval;
        }

        public int activationProductId()
        {
            return BuildInfo.GetProductId();
        }

        public int affiliateId()
        {
            return affiliate_id;
        }

        /// <summary>
        /// Trial conversion budget; overwritten by loadConversions during checkExpiration, so the
        /// initializer only matters if that is never reached.
        /// </summary>
        private int conversionsRemaining = MAX_CONVERSIONS;

        private static VLog logger = new VLog();
        private HiddenData hidden = new HiddenData(logger);

        /// <summary>
        /// Fixed base for encoding the conversion count as a date: the count is stored as this date
        /// plus that many hours.
        /// </summary>
        private DateTime refdate = new DateTime(1972, 03, 30, 00, 00, 00, 0);

        /// <summary>
        /// Order matters: the MAC list must exist before extractDetails, and checkExpiration must
        /// run before the activation text is read. A failure while parsing saved details is treated
        /// as tampering rather than simply unregistered.
        /// </summary>
        public Registration()
        {
            mac_addresses_to_check = getMACAddresses(false);

            extractAffiliateId();

            checkExpiration();

            string details = loadDetails();
            if (details == null)
            {
                isVoltaicRegistered = false;
                log("No Activation Details Found");
                CustomerDetails unregistered = new CustomerDetails();
                unregistered.Id = 0;
                unregistered.FullName = "Unregistered";
                unregistered.EmailAddress = "";
                unregistered.Country = "";
                this.Customer = unregistered;
            }
            else
            {
                try
                {
                    extractDetails(details, false);
                }
                catch (Exception e)
                {
                    log("Error extracting details from registration", e);
                    isVoltaicTampered = true;
                }
            }
            // Runs even for unregistered copies, so a missing or changed library marks any install
            // as tampered.
            if (!this.checkAntiTampering()) {
                log("Activation Check Failed (T)");
                this.isVoltaicTampered = true;
            }
            if (this.isVoltaicTampered) {
                this.isVoltaicExpired = true;
                this.isVoltaicRegistered = false;
            }
        }

        private void extractAffiliateId()
        {
            this.affiliate_id = 1;
        }

        /// <summary>
        /// Hashes the bundled crypto library next to the executing assembly and compares it with
        /// getKnownHash; a missing file or different hash returns false.
        /// </summary>
        protected bool checkAntiTampering()
        {
            string execPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string target_jar_name = execPath + "//BouncyCastle.Crypto.dll";
            if (!File.Exists(target_jar_name))
            {
                log("Activation Check Failed T1-1");
                return false;
            }
            Crypt crypt = new Crypt();
            String hash = crypt.hashFile(target_jar_name);
            String known = this.getKnownHash();
            if (!hash.Equals(known))
            {
                log("Activation Check Failed T1-2");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the concatenation of two fixed entries from the array; checkAntiTampering
        /// compares the file hash against this value.
        /// </summary>
        protected string getKnownHash()
        {
            string[] parts = new string[] { "cgZNahSjrR3a/", "cgZNahSjRr3a/", "jRIxah3a/xIwrs=", "wIXg660ODRXDrw=", "wIXg660ODXRDrw=", "wIXg6Xg66XRDrw=" };
            return parts[1] + parts[4];
        }

        /// <summary>
        /// Persists every value previously set through keySetValue; setting alone only changes the
        /// in-memory settings.
        /// </summary>
        protected void keyClose()
        {
            SmartConverterWPF.Properties.Settings.Default.Save();
        }

        protected void keySetValue(string name, string value)
        {
            SmartConverterWPF.Properties.Settings.Default[name] = value;
        }
        
        /// <summary>
        /// Casts the raw setting to string, so each key used here has to exist in the settings
        /// schema.
        /// </summary>
        protected string keyGetValue(string name)
        {
            return (string)SmartConverterWPF.Properties.Settings.Default[name];
        }

        /// <summary>
        /// Uses three dates: da is when the trial started, db one second after the last run, and dc
        /// a copy of da held in HiddenData. First run (all three empty) starts a new trial. Any
        /// other combination where da is empty, differs from dc, is not strictly before db, or
        /// where db is a day or more ahead of now is marked tampered. Otherwise the trial length
        /// decides expiry. The else-if order means only the first failing rule is logged.
        /// </summary>
        protected void checkExpiration()
        {
            // A version change starts a new trial before any dates are read, so the comparisons
            // below see the fresh values.
            if (hidden.isOlderVersion()) {
                resetExpiration();
            }
            DateTime da = unscrambleDate(EXPIRATION_DATE_KEY, keyGetValue(EXPIRATION_DATE_KEY));
            DateTime db = unscrambleDate(LAST_RUN_DATE_KEY, keyGetValue(LAST_RUN_DATE_KEY));
            DateTime dc = hidden.getHiddenDate();
            DateTime dn = DateTime.Now;
            // Loaded before the date rules so the conversion-count check at the end uses the
            // stored value.
            this.loadConversions();
            log("da = " + da.Ticks);
            log("db = " + db.Ticks);
            log("dc = " + dc.Ticks);
            if (da.Equals(DateTime.MinValue) && db.Equals(DateTime.MinValue))
            {
                // Settings empty but a hidden date present means the settings were cleared after a
                // trial had started, which is treated as tampering.
                if (dc.Equals(DateTime.MinValue))
                {
                    this.hidden.setHiddenDate(dn);
                    this.hidden.setHiddenString(HIDDEN_VALUE.REGO, "unregistered");
                    this.keySetValue(NOTE_KEY, NOTE_MESSAGE);
                    this.keySetValue(EXPIRATION_DATE_KEY, scrambleDate(EXPIRATION_DATE_KEY, dn));
                    // The last-run date is written one second after the start so the da < db rule
                    // holds on the next launch.
                    this.keySetValue(LAST_RUN_DATE_KEY, scrambleDate(LAST_RUN_DATE_KEY, dn.AddSeconds(1)));
                    this.isVoltaicExpired = false;
                    this.daysRemaining = TB_DAYS;
                    this.conversionsRemaining = MAX_CONVERSIONS;
                    this.saveConversions();
                }
                else
                {
                    this.isVoltaicExpired = true;
                    this.isVoltaicTampered = true;
                    log("Activation Check Failed T2-1");
                }
            }
            else if (da.Equals(DateTime.MinValue))
            {
                this.isVoltaicExpired = true;
                this.isVoltaicTampered = true;
                log("Activation Check Failed T2-2 (" + db.Ticks + ")");
            }
            else if (!da.Equals(dc))
            {
                this.isVoltaicExpired = true;
                this.isVoltaicTampered = true;
                log("Activation Check Failed T2-3");
            }
            else if (da == db)
            {
                this.isVoltaicExpired = true;
                this.isVoltaicTampered = true;
                log("Activation Check Failed T2-4a");
            }
            else if (da > db)
            {
                this.isVoltaicExpired = true;
                this.isVoltaicTampered = true;
                log("Activation Check Failed T2-4b");
            }
            else if (db >= dn.AddDays(1))
            {
                this.isVoltaicExpired = true;
                this.isVoltaicTampered = true;
                log("Activation Check Failed T2-5");
            }
            else if (DaldebexConstants.DEMO_CHECK_EXPIRY)
            {
                // Example: trial started 3.5 days ago, so dx is 6.5 days ahead of now; the tick
                // difference divided by TicksPerDay truncates to 6 days remaining.
                DateTime dx = da.AddDays(TB_DAYS);
                if (dn > dx)
                {
                    this.isVoltaicExpired = true;
                    this.daysRemaining = 0;
                    log("Expired");
                }
                else
                {
                    long diff = (dx.Ticks) - (dn.Ticks);
                    this.daysRemaining = ((int)(diff / TimeSpan.TicksPerDay));
                    log("Days Remaining = " + daysRemaining);
                    this.isVoltaicExpired = false;
                }
            }
            log("Conversions Remaining = " + this.conversionsRemaining);
            // A trial still inside its day limit can expire through the conversion count alone.
            if (!this.isVoltaicExpired && this.conversionsRemaining <= 0)
            {
                log("Conversion Count is 0, Expired");
                this.isVoltaicExpired = true;
            }
            // Only moves the last-run date forward, keeping it later than the start date; if the
            // clock is earlier than db the stored value is kept.
            if (dn > db)
            {
                this.keySetValue(LAST_RUN_DATE_KEY, scrambleDate(LAST_RUN_DATE_KEY, dn.AddSeconds(1)));
            }
            this.keyClose();
        }


        /// <summary>
        /// Lazily created on first call. That first call runs every check and writes settings, even
        /// when it comes through a property in DaldebexConstants.
        /// </summary>
        public static Registration getInstance()
        {
            if (instance == null)
            {
                instance = new Registration();
            }
            return instance;
        }

        public int getConversionsRemaining()
        {
            return conversionsRemaining;
        }

        /// <summary>
        /// Registered copies are never counted. For trial copies the new count is set at once, but
        /// it reaches disk only when keyClose next runs.
        /// </summary>
        public void decConversionRemaining()
        {
            if (!isRegistered())
            {
                conversionsRemaining--;
                if (conversionsRemaining <= 0)
                {
                    log("No more conversions");
                    this.isVoltaicExpired = true;
                }
                this.saveConversions();
            }
        }

        private void saveConversions()
        {
            // Example: 20 conversions left is stored as the scrambled ticks of refdate plus 20
            // hours.
            this.keySetValue(CONVERSION_KEY, scrambleDate(CONVERSION_KEY, refdate.AddHours(conversionsRemaining)));
        }

        /// <summary>
        /// Reverses saveConversions: refdate plus 20 hours gives span.Hours of 20. A missing or
        /// unreadable value gives 0 conversions, which checkExpiration then treats as expired.
        /// </summary>
        private void loadConversions()
        {
            try
            {
                string cr = this.keyGetValue(CONVERSION_KEY);
                DateTime dv = unscrambleDate(CONVERSION_KEY, cr);
                if (dv == DateTime.MinValue)
                {
                    conversionsRemaining = 0;
                }
                else
                {
                    TimeSpan span = dv - refdate;
                    conversionsRemaining = span.Hours;
                }
            }
            catch (Exception)
            {
                conversionsRemaining = 0;
            }
        }

        public bool isRegistered()
        {
            return isVoltaicRegistered;
        }

        /// <summary>
        /// A registered copy never reports expired, even when the trial flag is set.
        /// </summary>
        public bool isExpired()
        {
            return !isVoltaicRegistered && isVoltaicExpired;
        }

        public int getDaysRemaining()
        {
            return daysRemaining;
        }

        public string getErrorMessage()
        {
            return errorMessage;
        }

        public CustomerDetails Customer
        {
            get { return customerDetails; }
            set { this.customerDetails = value; }
        }

        /// <summary>
        /// Starts a fresh trial: writes the hidden date, start date and last-run date, refills the
        /// conversions, and saves all settings in one keyClose.
        /// </summary>
        protected void resetExpiration()
        {
            log("Resetting Expiration");
            DateTime dn = DateTime.Now;
            this.hidden.setHiddenDate(dn);
            this.keySetValue(EXPIRATION_DATE_KEY, scrambleDate(EXPIRATION_DATE_KEY, dn));
            this.keySetValue(LAST_RUN_DATE_KEY, scrambleDate(LAST_RUN_DATE_KEY, dn.AddSeconds(1)));
            this.conversionsRemaining = MAX_CONVERSIONS;
            this.saveConversions();
            this.keyClose();
        }

        /// <summary>
        /// extractDetails runs with bActivating true, so it also stores the package signature as
        /// the new hidden reference before the raw package is saved and the trial reset. Any
        /// exception leaves the product unregistered and puts the message in errorMessage.
        /// </summary>
        public bool activateProduct(string registrationFile)
        {
            log("Activating Product");
            try
            {

                this.extractDetails(registrationFile, true);
                this.saveDetails(registrationFile);
                this.resetExpiration();
                return true;
            }
            catch (Exception e)
            {
                this.isVoltaicRegistered = false;
                this.errorMessage = e.Message;
                log("Error Activating Product", e);
                return false;
            }
        }

        /// <summary>
        /// deleteDetails only clears values in memory; the keyClose inside resetExpiration is what
        /// writes the cleared settings to disk.
        /// </summary>
        public bool deactivateProduct()
        {
            log("Deactivating Product");
            try
            {
                this.deleteDetails();
                this.resetExpiration();
                this.isVoltaicRegistered = false;
                return true;
            }
            catch (Exception e)
            {
                this.errorMessage = e.Message;
                log("Error Deactivating Product", e);
                return false;
            }
        }

        protected void deleteDetails()
        {
            SmartConverterWPF.Properties.Settings.Default[NOTE_KEY] = "";
            SmartConverterWPF.Properties.Settings.Default[Registration.EXPIRATION_DATE_KEY] = "";
            SmartConverterWPF.Properties.Settings.Default[Registration.LAST_RUN_DATE_KEY] = "";
            SmartConverterWPF.Properties.Settings.Default[ACTIVATION_KEY] = "";
            SmartConverterWPF.Properties.Settings.Default[Registration.AFFILIATE_KEY] = "";
            SmartConverterWPF.Properties.Settings.Default[Registration.CONVERSION_KEY] = "";
        }

        protected void saveDetails(string encryptedDetails)
        {
            this.keySetValue(ACTIVATION_KEY, encryptedDetails);
            this.keyClose();
        }

        /// <summary>
        /// An empty stored value counts as no activation, the same as a missing one, so the
        /// constructor takes the unregistered path.
        /// </summary>
        protected string loadDetails()
        {
            string details = null;
            try
            {
                details = this.keyGetValue(ACTIVATION_KEY);
                this.keyClose();
            }
            catch (Exception)
            {
                details = null;
            }
            if (details != null && details.Length == 0)
            {
                details = null; ;
            }
            return details;
        }

        /// <summary>
        /// Sets registered first, then the package can undo it: an error element throws with the
        /// server's message, and a missing customer, name or email throws "Not Registered". Each
        /// known element's subtree goes to its own parser.
        /// </summary>
        protected void extractDetails(string encryptedDetails, bool bActivating)
        {
            this.isVoltaicRegistered = true;
            String details = decrypt(encryptedDetails, bActivating);
            XmlTextReader read = new XmlTextReader(new StringReader(details));
            read.XmlResolver = null;
            while (read.Read())
            {
                if (read.NodeType != XmlNodeType.Element) continue;

                if ("customer".Equals(read.LocalName))
                {
                    this.extractCustomer(read.ReadSubtree());
                }
                else if ("product".Equals(read.LocalName))
                {
                    this.extractProduct(read.ReadSubtree());
                }
                else if ("registration".Equals(read.LocalName))
                {
                    this.extractRegistration(read.ReadSubtree());
                }
                else if ("error".Equals(read.LocalName))
                {
                    this.errorMessage = read.ReadString();
                    this.isVoltaicRegistered = false;
                    log("Error Returned from server: " + errorMessage);
                    throw new Exception(errorMessage);
                }
            }
            if (this.Customer == null || this.Customer.FullName == null
                || this.Customer.EmailAddress == null)
            {
                this.isVoltaicRegistered = false;
                this.Customer = new CustomerDetails();
                log("Customer not found in registration details");
                throw new Exception("Not Registered");
            }
        }

        /// <summary>
        /// Only the existence of a name element matters here; its text is not read.
        /// </summary>
        protected void extractProduct(XmlReader read)
        {
            while (read.Read())
            {
                if (read.NodeType != XmlNodeType.Element) continue;
                String name = read.LocalName;
                switch (name)
                {
                    case "name":
                        this.isVoltaicRegistered = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Replaces the customer on each customer element. A non-numeric id makes Int32.Parse
        /// throw, which callers catch as a failed extraction.
        /// </summary>
        protected void extractCustomer(XmlReader read)
        {
            this.Customer = new CustomerDetails();
            while (read.Read())
            {
                if (read.NodeType != XmlNodeType.Element) continue;
                String name;
                switch (name = read.LocalName)
                {
                    case "id":
                        this.Customer.Id = Int32.Parse(read.ReadString());
                        break;
                    case "name":
                        this.Customer.FullName = read.ReadString();
                        break;
                    case "email":
                        this.Customer.EmailAddress = read.ReadString();
                        break;
                    case "country":
                        this.Customer.Country = read.ReadString();
                        break;
                }
            }
        }

        /// <summary>
        /// check-mac must be "true" exactly for the address test to apply; then at least one
        /// mac-address entry has to match an adapter on this machine, otherwise registration fails
        /// with an exception.
        /// </summary>
        protected void extractRegistration(XmlReader read)
        {
            bool bFoundMac = false;
            bool bCheckMac = false;
            while (read.Read())
            {
                if (read.NodeType != XmlNodeType.Element) continue;
                String name;
                String value;
                switch (name = read.LocalName)
                {
                    case "affiliate_id":
                        this.affiliate_id = Int32.Parse(read.ReadString());
                        break;
                    case "check-mac":
                        bCheckMac = "true".Equals(read.ReadString());
                        break;
                    case "mac-address":
                        value = read.ReadString();
                        log("Checking MAC :: " + value);
                        foreach (String to_check in mac_addresses_to_check)
                        {
                            if (value.Equals(to_check))
                            {
                                bFoundMac = true;
                            }
                        }
                        break;
                }
            }
            if (bCheckMac)
            {
                if (!bFoundMac)
                {
                    this.isVoltaicRegistered = false;
                    log("maccheck failed");
                    throw new Exception("Registration mac address check failed.");
                }
            }
        }

        /// <summary>
        /// Reads signature, data and package version from the outer XML. A version that fails to
        /// parse is logged and left at 0.0, so only a version above 2.0 is refused. On the first
        /// activation, or when the hidden value still reads "unregistered", the signature is
        /// remembered; later loads must present the same signature or are treated as tampered.
        /// </summary>
        protected string decrypt(string encrypted, bool bActivating)
        {
            XmlTextReader read = new XmlTextReader(new StringReader(encrypted));
            read.XmlResolver = null;
            string signature = "";
            string data = "";
            string version = "";

            while (read.Read())
            {
                if (read.NodeType != XmlNodeType.Element) continue;

                if ("signature".Equals(read.LocalName))
                {
                    signature = read.ReadString();
                }
                else if ("data".Equals(read.LocalName))
                {
                    data = read.ReadString();
                }
                else if ("package".Equals(read.LocalName))
                {
                    version = read.ReadString();
                }
                else if ("error".Equals(read.LocalName))
                {
                    this.errorMessage = read.ReadString();
                    throw new Exception(errorMessage);
                }
            }
            log("version from server <" + version + ">");
            double v = 0.0;
            try
            {
                v = Double.Parse(version, nfi);
            }
            catch (Exception e)
            {
                log("Exception caught <" + e + ">");
            }
            log("Actual version <" + v + ">");
            if (v > 2.0)
            {
                throw new Exception("Cannot handle registration key, please download the latest version");
            }
            Crypt crypt = new Crypt();
            string dec = crypt.extract(signature, data);
            string hidden_link = this.hidden.getHiddenString(HIDDEN_VALUE.REGO);
            if ("unregistered".Equals(hidden_link) || bActivating)
            {
                this.hidden.setHiddenString(HIDDEN_VALUE.REGO, signature);
            }
            else if (!signature.Equals(hidden_link))
            {
                this.isVoltaicTampered = true;
                log("Tamper Check Failed 3-1");
                throw new Exception("Error reading registration details");
            }
            return dec;
        }

        /// <summary>
        /// List of MAC addresses of local NIC's
        /// </summary>
        /// <returns></returns>
        private List<String> getMACAddresses(bool bNetworkOnly)
        {
            ManagementObjectSearcher searcher = null;
            ManagementObjectCollection collection = null;
            List<String> addressList = new List<String>();
            String backup = null;
            int last_added = -1;
            bool bFirst = false;
            try
            {
                searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration");
                collection = searcher.Get();
                foreach (ManagementObject mo in collection)
                {
                    if (mo["MacAddress"] != null)
                    {
                        String value = mo["MacAddress"].ToString();
                        String desc = mo["Description"].ToString();
                        bool enabled = (bool)mo["IPEnabled"];
                        if (!addressList.Contains(value))
                        {
                            if (!enabled || !bNetworkOnly)
                            {
                                addressList.Add(value);
                                log("Checking " + value + " - " + desc);
                                bFirst = true;
                            }
                            else
                            {
                                log("Ignoring " + value + " - " + desc);
                            }
                            // Catch A Null MAC in virtual machines at least
                            if (!bFirst)
                            {
                                if (bNetworkOnly)
                                {
                                    int prior = 0;
                                    if (desc.ToLower().IndexOf("network") >= 0)
                                    {
                                        prior = 1;
                                    }
                                    else if (desc.ToLower().IndexOf("network connection") >= 0)
                                    {
                                        prior = 2;
                                    }
                                    if (prior > last_added)
                                    {
                                        last_added = prior;
                                        backup = value;
                                    }
                                }
                            }
                        }
                    }
                }
                // Guarantees at least one entry for activation requests even when no adapter
                // passed the filter.
                if (bNetworkOnly)
                {
                    if (addressList.Count == 0)
                    {
                        addressList.Add(backup);
                        log("Checking Backup" + backup);
                    }
                }
            }
            catch (Exception)
            {
                // Its only the MAC address, its optional, don't do anything.
            }
            return addressList;
        }

        /// <summary>
        /// Writes the tick count one decimal digit per character, least significant first: each
        /// digit d becomes d + 1 + 10×r + 65 with r random from 0 to 4, so the same date gives a
        /// different string on each call. Example: digit 7 with r = 2 gives 93.
        /// </summary>
        private String scrambleDate(String key, DateTime dt)
        {
            long v = dt.Ticks;
            String value = "";

            while (v > 0)
            {
                long mod = v % 10;
                mod++;
                mod += TB_DAYS * random.Next(0, 5);
                mod += 65;
                value += (char)mod;
                v /= 10;
            }

            return value;

        }

        /// <summary>
        /// Reverses scrambleDate: subtracting 66 and taking the remainder by 10 recovers each digit
        /// whatever r was (93 − 66 = 27, 27 % 10 = 7), and mult rebuilds the place value. Empty
        /// input or ticks outside the DateTime range give MinValue, which callers read as "not
        /// set".
        /// </summary>
        private DateTime unscrambleDate(String key, String date)
        {
            if (date == null || date.Length == 0)
            {
                return DateTime.MinValue;
            }
            try
            {
                long value = 0;
                long mult = 1;
                char[] ca = date.ToCharArray();
                for (int i = 0; i < date.Length; i++)
                {
                    long c = (int)ca[i];
                    c -= 65;
                    c--;
                    c %= TB_DAYS;
                    value += (c) * mult;
                    mult *= 10;
                }
                DateTime retval = new DateTime(value);
                return retval;
            }
            catch (Exception)
            {
                return DateTime.MinValue;
            }
        }

        public void log(string msg)
        {
            logger.log(msg);
        }

        public void log(string msg, Exception e)
        {
            logger.log(msg, e);
        }

        public string getRegistrationLog()
        {
            return logger.ToString();
        }

        #region ServerComms

        /// <summary>
        /// Writes each character as at least two uppercase hex digits, e.g. "a=1" becomes "613D31",
        /// so the message fits in a URL query string.
        /// </summary>
        private String encodeString(string s)
        {
            string retval = "";
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                retval += String.Format("{0:X2}", (int)c);

            }
            return retval;
        }


        /// <summary>
        /// Increments the stored run count and saves settings on every call. An anonymous GUID
        /// identifies the install until a registered customer with a non-zero id exists, which then
        /// replaces it. The first-run flag in the URL is 1 only while the count read was 0.
        /// </summary>
        private void contactServer(string dataString)
        {
            int run_count = (int)SmartConverterWPF.Properties.Settings.Default["run_count"];
            SmartConverterWPF.Properties.Settings.Default["run_count"] = run_count + 1;


            //get from settings
            string customer_id = (string)SmartConverterWPF.Properties.Settings.Default["customer_identifier"];
            if ("".Equals(customer_id))
            {
                customer_id = Guid.NewGuid().ToString();
                SmartConverterWPF.Properties.Settings.Default["customer_identifier"] = customer_id;
            }

            SmartConverterWPF.Properties.Settings.Default.Save();

            if (customerDetails != null && customerDetails.Id != 0)
            {
                customer_id = String.Format("{0}", customerDetails.Id);
            }
            int product_id = BuildInfo.GetProductId();
            string version_string = BuildInfo.getShortVersionString();
            int build_number = BuildInfo.getVersionInfo().Build;
            string os_string = BuildInfo.OSVersion();

            int language_id = 3; // 1= Japanese, 2 = German, 3 = English, 4 = Mandarin, 5=French
            string url = String.Format("http://vendor.example/store/productmessage/{0}/{1}/{2}/{3}/{4}/{5}/{6}/{7}/message.txt",
                language_id,
                product_id,
                customer_id,
                (run_count == 0) ? 1 : 0,
                "daldebex",
                version_string,
                build_number,
                os_string);

            // Usage details travel hex-encoded in a data parameter; a startup ping has none.
            if (dataString != null)
            {
                url = url + String.Format("?data={0}", encodeString(dataString));
            }
            try
            {
                WebRequest request = WebRequest.Create(url);
                // Sent without waiting. The response is closed unread, and failures are only written
                // to the console.
                request.BeginGetResponse(delegate(IAsyncResult result)
                {
                    try
                    {
                        request.EndGetResponse(result).Close();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Failed to send server request {0}", e.ToString());
                    }
                }, null);
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to send server request {0}", e.ToString());
            }
        }

        #region LoggingOfUsageUp

        public void LogStartup()
        {
            contactServer(null);
        }

        /// <summary>
        /// Dictionary indexing throws when a key is absent, so every listed key must be supplied;
        /// the null checks only cover keys present with null values. An unknown type sends nothing.
        /// </summary>
        public void LogUsage(string type, Dictionary<string, string> details)
        {
            if (type.Equals("burn"))
            {
                string filename = details["filename"];
                string iso = details["iso"];
                string size = details["size"];
                string movies = details["movies"];
                string audio = details["audio"];
                string theme = details["theme"];
                string isoBlocks = details["isoBlocks"];
                string dvdBlocks = details["dvdBlocks"];
                if (movies == null)
                {
                    movies = "1";
                }
                if (audio == null)
                {
                    audio = "N";
                }
                if (theme == null)
                {
                    theme = "";
                }
                string msg = String.Format("iso={0}|filename={1}|size={2}|movies={3}|audio={4}|theme={5}|dvdBlocks={6}|isoBlocks={7}", iso, filename, size, movies, audio, theme, dvdBlocks, isoBlocks);
                contactServer(msg);
            }
            else if (type.Equals("conversion"))
            {
                string filename = details["filename"];
                string video = details["video"];
                string audio = details["audio"];
                string destination = details["destination"];
                string msg = String.Format("filename={0}|video={1}|audio={2}|dest={3}", filename, video, audio, destination);
                contactServer(msg);
            }
            else if (type.Equals("click"))
            {
                string advert = details["advert"];
                string msg = String.Format("advert={0}", advert);
                contactServer(msg);
            }
        }
        #endregion

        #endregion
    }
}
