/*
 * Tests AdManager's ad choice against a fixed list of five ads, indexed 0 to 4 in file order. Ad 0
 * waits for an ad count of 5 and ad 1 for a run count of 10. Ad 2 is tied to the mp3 destination,
 * ad 3 to the .mkv extension, and ad 4 to two destinations and two extensions. The static
 * constructor writes this list and starts the loopback proxy before any test reaches the
 * singleton, since AdManager reads the list only once. The picks helper samples getNextAd
 * repeatedly, so each assertion names the full set of ads eligible for one input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SmartConverterWPF.Ads;
using Xunit;

namespace SmartConverterWPF.Tests
{
    /// <summary>
    /// AdManager reads its ads list once, so the list is written before its first use.
    /// </summary>
    public class AdManagerTests
    {
        /// <summary>
        /// The support folder under local application data. getImage resolves image names against
        /// it, as the image test checks.
        /// </summary>
        private static readonly string supportFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DaldeBex", "SmartConverter");

        private const string ADS = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<plist version=""1.0""><dict><key>ads</key><array>
<dict><key>image</key><string>ad-adcount.png</string><key>url</key><string>http://ads.example/adcount</string><key>version</key><integer>1</integer><key>minimum-adcount</key><integer>5</integer></dict>
<dict><key>image</key><string>ad-runcount.png</string><key>url</key><string>http://ads.example/runcount</string><key>version</key><integer>1</integer><key>minimum-runcount</key><integer>10</integer></dict>
<dict><key>image</key><string>ad-mp3.png</string><key>url</key><string>http://ads.example/mp3</string><key>version</key><integer>1</integer><key>dest_code</key><array><string>mp3</string></array></dict>
<dict><key>image</key><string>ad-mkv.png</string><key>url</key><string>http://ads.example/mkv</string><key>version</key><integer>1</integer><key>extension</key><string>.mkv</string></dict>
<dict><key>image</key><string>ad-video.png</string><key>url</key><string>http://ads.example/video</string><key>version</key><integer>2</integer><key>dest_code</key><array><string>iphone</string><string>appletv</string></array><key>extension</key><array><string>.avi</string><string>.mp4</string></array></dict>
</array></dict></plist>";

        /// <summary>
        /// A static constructor runs once, before the first test in the class. The proxy must be up
        /// before the singleton is first built, so its server fetch is captured instead of leaving
        /// the machine.
        /// </summary>
        static AdManagerTests()
        {
            LoopbackProxy.start();
            Directory.CreateDirectory(supportFolder);
            File.WriteAllText(Path.Combine(supportFolder, "ads-smartconverter.plist"), ADS);
        }

        /// <summary>
        /// The ads chosen in many picks for info built as MainWindow.showAd builds it.
        /// </summary>
        private static SortedSet<int> picks(int runcount, int adcount, string destCode, string extension)
        {
            Dictionary<string, object> adprops = new Dictionary<string, object>();
            adprops["runcount"] = runcount;
            adprops["adcount"] = adcount;
            adprops["dest_code"] = destCode;
            adprops["extension"] = extension;
            SortedSet<int> chosen = new SortedSet<int>();
            // Two hundred draws make it very likely that every eligible ad shows up at least once.
            // The SortedSet drops repeats and orders the indexes, so the result can be compared
            // with a plain ascending array.
            for (int i = 0; i < 200; i++)
            {
                chosen.Add(AdManager.SharedInstance().getNextAd(adprops));
            }
            return chosen;
        }

        [Fact]
        public void adsWaitForTheirMinimumCounts()
        {
            // A run count of 9 and an ad count of 4 are each one short of ad 1's and ad 0's
            // minimums. That leaves only ad 4, which lists both iphone and .avi.
            Assert.Equal(new[] { 4 }, picks(9, 4, "iphone", ".avi"));
            // At exactly 10 and 5, both count-gated ads qualify. The youtube destination is in no
            // list, and .avi alone matches neither ad 2 nor ad 3, so ads 2 to 4 are out.
            Assert.Equal(new[] { 0, 1 }, picks(10, 5, "youtube", ".avi"));
        }

        [Fact]
        public void adsGoOnlyWithTheirDestinationsAndExtensions()
        {
            Assert.Equal(new[] { 4 }, picks(3, 3, "iphone", ".mp4"));
            // Ad 2 carries only a destination list and ad 3 only an extension, so each matches on
            // its one key. Ad 4 lists neither mp3 nor .mkv.
            Assert.Equal(new[] { 2, 3 }, picks(3, 3, "mp3", ".mkv"));
        }

        [Fact]
        public void chosenAdGivesItsImageAndLink()
        {
            // With low counts and appletv plus .avi, ad 4 is the only candidate, so one draw is
            // enough to pin the index.
            int index = AdManager.SharedInstance().getNextAd(new Dictionary<string, object> { { "runcount", 3 }, { "adcount", 3 }, { "dest_code", "appletv" }, { "extension", ".avi" } });
            Assert.Equal(4, index);
            Assert.Equal(Path.Combine(supportFolder, "ad-video.png"), AdManager.SharedInstance().getImage(index));
            Assert.Equal("http://ads.example/video", AdManager.SharedInstance().getURL(index).Value);
        }

        [Fact]
        public void serverAdsAreFetchedOverAnEncryptedConnection()
        {
            // Building the singleton is enough to start the server fetch. An HTTPS request through
            // an HTTP proxy opens with CONNECT to host:443, and the trailing space in the search
            // text pins that exact port.
            AdManager.SharedInstance();
            Assert.NotNull(LoopbackProxy.waitForRequest("CONNECT download.daldebex.example:443 "));
        }
    }
}
