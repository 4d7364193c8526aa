using System;

namespace SmartConverterCommon {
	/// <summary>
	/// Text for durations, conversion speeds and codec names.
	/// </summary>
	public static class Formatting {
		/// <summary>
		/// h:mm:ss, with the fraction of a second dropped: 3723.4 gives "1:02:03".
		/// </summary>
		public static String formatSeconds(double seconds) {
			long total = (long)seconds;
			return String.Format("{0:d}:{1:d2}:{2:d2}", total / 3600, (total / 60) % 60, total % 60);
		}

		/// <summary>
		/// Converting video is slow, converting only audio is fast, and copying both is very fast.
		/// </summary>
		public static String formatSpeed(bool video, bool audio) {
			if(video) {
				return "Slow";
			}
			return audio ? "Fast" : "Very Fast";
		}

		/// <summary>
		/// A readable name for the common codec ids, else the id in capitals.
		/// </summary>
		public static String formatCodec(String codec) {
			switch(codec) {
				case "h264": return "H.264";
				case "hevc": return "H.265";
				case "mpeg4": return "MPEG-4";
				case "aac": return "AAC";
				case "mp3": return "MP3";
				case "ac3": return "AC-3";
			}
			return codec.ToUpperInvariant();
		}
	}
}
