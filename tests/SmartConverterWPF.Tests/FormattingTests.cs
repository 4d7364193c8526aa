/*
 * Checks the shared formatting helpers: seconds become H:MM:SS with any fraction dropped and the
 * hours left unpadded, the two speed flags become a label, and lowercase codec codes become
 * display names.
 */
using SmartConverterCommon;
using Xunit;

namespace SmartConverterWPF.Tests
{
    public class FormattingTests
    {
        [Fact]
        public void formatsDurationsSpeedsAndCodecs()
        {
            // 3723.4 seconds is 1 hour, 2 minutes and 3.4 seconds, and the .4 is dropped.
            Assert.Equal("1:02:03", Formatting.formatSeconds(3723.4));
            Assert.Equal("0:01:23", Formatting.formatSeconds(83));
            Assert.Equal("10:00:00", Formatting.formatSeconds(36000));

            // With the first flag true, the label is Slow whatever the second flag is.
            Assert.Equal("Slow", Formatting.formatSpeed(true, true));
            Assert.Equal("Slow", Formatting.formatSpeed(true, false));
            Assert.Equal("Fast", Formatting.formatSpeed(false, true));
            Assert.Equal("Very Fast", Formatting.formatSpeed(false, false));

            Assert.Equal("H.264", Formatting.formatCodec("h264"));
            Assert.Equal("AC-3", Formatting.formatCodec("ac3"));
            Assert.Equal("VP9", Formatting.formatCodec("vp9"));
        }
    }
}
