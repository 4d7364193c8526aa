/*
 * Tests trial registration across simulated program starts. xUnit builds a new class instance for
 * each test, so the constructor wipes the saved registration settings, run count, customer
 * identifier and the product's registry subtree, and every test begins as a fresh install.
 * startAndLog creates a new Registration and returns only the log text added since the previous
 * one. That relies on each instance's log beginning with the text of the one before. The loopback
 * proxy captures the usage report instead of letting it go out.
 */
using System;
using System.Collections.Generic;
using Daldebex.Common;
using Microsoft.Win32;
using SmartConverterWPF.Properties;
using Xunit;

namespace SmartConverterWPF.Tests
{
    /// <summary>
    /// Each start is a new Registration, built as getInstance builds it. This machine has no
    /// BouncyCastle.Crypto.dll beside the program, so every start also ends tampered.
    /// </summary>
    public class RegistrationTests
    {
        /// <summary>
        /// Settings keys that hold trial and activation state; they are blanked so nothing carries
        /// over from an earlier test.
        /// </summary>
        private static readonly string[] KEYS = { "ANOTE", "CUSTOMER_UUI", "PRODUCT_UUI", "SCP_REGY", "AFFILIATE_ID", "VIDEO_UUI" };

        public RegistrationTests()
        {
            LoopbackProxy.start();
            foreach (string key in KEYS)
            {
                Settings.Default[key] = "";
            }
            Settings.Default.run_count = 0;
            Settings.Default.customer_identifier = "";
            Settings.Default.Save();
            // Passing false means a missing subtree throws nothing, as happens on the first run.
            Registry.CurrentUser.DeleteSubKeyTree("Software\\DaldeBex\\SmartConverter", false);
        }

        /// <summary>
        /// The most recent start, kept across tests; its log length marks where the next start's
        /// new text begins.
        /// </summary>
        private static Registration lastLog;

        /// <summary>
        /// A new start, and what the log gained while it ran.
        /// </summary>
        private static string startAndLog(out Registration registration)
        {
            // The first start has no earlier log, so it takes everything from position 0.
            int mark = lastLog == null ? 0 : lastLog.getRegistrationLog().Length;
            registration = new Registration();
            lastLog = registration;
            return registration.getRegistrationLog().Substring(mark);
        }

        [Fact]
        public void trialDatesAreKeptAndCheckedAcrossStarts()
        {
            Registration first;
            startAndLog(out first);
            // A fresh install starts with 10 days and 20 conversions, and the customer and product
            // values are saved for later starts to check.
            Assert.Equal(10, first.getDaysRemaining());
            Assert.Equal(20, first.getConversionsRemaining());
            Assert.NotEqual("", Settings.Default.CUSTOMER_UUI);
            Assert.NotEqual("", Settings.Default.PRODUCT_UUI);

            Registration second;
            string log = startAndLog(out second);
            Assert.DoesNotContain("Activation Check Failed T2-", log);
            // The second start reports one day fewer while keeping all 20 conversions, and it logs
            // no T2 failure.
            Assert.Equal(9, second.getDaysRemaining());
            Assert.Equal(20, second.getConversionsRemaining());

            // Blanking one saved value means the stored trial data no longer checks out, so the
            // third start logs the T2 failure and expires.
            Settings.Default.CUSTOMER_UUI = "";
            Registration third;
            log = startAndLog(out third);
            Assert.Contains("Activation Check Failed T2-", log);
            Assert.True(third.isExpired());
        }

        [Fact]
        public void usedUpConversionsExpireTheNextStart()
        {
            Registration first;
            startAndLog(out first);
            // Twenty calls use up the 20 trial conversions; the zero count is only checked and
            // logged on the next start.
            for (int i = 0; i < 20; i++)
            {
                first.decConversionRemaining();
            }

            Registration next;
            string log = startAndLog(out next);
            Assert.Equal(0, next.getConversionsRemaining());
            Assert.Contains("Conversion Count is 0, Expired", log);
        }

        [Fact]
        public void activationRefusesKeysThatDoNotCheckOut()
        {
            Registration registration;
            startAndLog(out registration);
            string data = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
                "<registration><customer><id>7</id><name>A Buyer</name><email>a@buyer.example</email></customer><product><name>Smart Converter</name></product></registration>"));
            // A made-up 256-byte signature, so these keys are refused whatever the package value.
            string signature = Convert.ToBase64String(new byte[256]);

            // A refused key leaves an error message and saves nothing to SCP_REGY.
            Assert.False(registration.activateProduct("<key><signature>" + signature + "</signature><data>" + data + "</data><package>2.0</package></key>"));
            Assert.False(String.IsNullOrEmpty(registration.getErrorMessage()));
            Assert.False(registration.isRegistered());
            Assert.Equal("", Settings.Default.SCP_REGY);

            // Package 2.5 is refused with a message pointing to the latest version.
            Assert.False(registration.activateProduct("<key><signature>" + signature + "</signature><data>" + data + "</data><package>2.5</package></key>"));
            Assert.Contains("latest version", registration.getErrorMessage());

            // A key holding an error element is refused, and its text becomes the error message
            // word for word.
            Assert.False(registration.activateProduct("<key><error>This key has been revoked</error></key>"));
            Assert.Equal("This key has been revoked", registration.getErrorMessage());
            Assert.False(registration.isRegistered());
        }

        [Fact]
        public void usageReportCountsRunsAndSendsTheConversion()
        {
            Registration registration;
            startAndLog(out registration);
            Dictionary<string, string> additional = new Dictionary<string, string>();
            additional["filename"] = "clip.avi";
            additional["destination"] = "iphone";
            additional["video"] = "mpeg4(MPEG-4 part 2)";
            additional["audio"] = "mp3(MP3)";

            // Each call adds one to run_count. The first call creates customer_identifier, and the
            // second call reuses it unchanged.
            registration.LogUsage("conversion", additional);
            string customer = Settings.Default.customer_identifier;
            Assert.Equal(1, Settings.Default.run_count);
            Assert.NotEqual("", customer);

            registration.LogUsage("conversion", additional);
            Assert.Equal(2, Settings.Default.run_count);
            Assert.Equal(customer, Settings.Default.customer_identifier);

            // The report path carries the customer identifier, so the request can be matched to
            // this install.
            string request = LoopbackProxy.waitForRequest("/" + customer + "/1/daldebex/");
            Assert.NotNull(request);
            // The exact data query value for the four additional entries, ending at the space
            // before the HTTP version.
            Assert.Contains("?data=66696C656E616D653D636C69702E6176697C766964656F3D6D70656734284D5045472D3420706172742032297C617564696F3D6D7033284D5033297C646573743D6970686F6E65 ", request);
        }

        [Fact]
        public void systemInfoAndStoreLinkNameTheCopy()
        {
            // After the reset, the copy is unregistered, and the store link ends with affiliate id
            // 1.
            string info = DaldebexConstants.getSystemInfo();
            Assert.Contains("** Unregistered Version **", info);
            Assert.Contains("Product: Smart Converter", info);
            Assert.EndsWith("?affiliate_id=1", DaldebexConstants.StoreURL);
        }
    }
}
