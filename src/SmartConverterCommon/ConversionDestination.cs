using System;

namespace SmartConverterCommon {
	/// <summary>
	/// A destination that a file can be converted for. code is what the converter matches
	/// against; biTunes marks the destinations whose files go to iTunes.
	/// </summary>
	public class ConversionDestination {
		public String name;
		public String code;
		public bool biTunes;

		public ConversionDestination(String name, String code, bool biTunes) {
			this.name = name;
			this.code = code;
			this.biTunes = biTunes;
		}
	}
}
