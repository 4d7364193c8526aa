namespace SmartConverterCommon {
	/// <summary>
	/// What ThumbControl invokes on the main window when the thumbnail is clicked.
	/// </summary>
	public delegate void ThumbClickDelegate();
}
