namespace ShipHo.UI
{
	/// <summary>
	/// The buttons a message box shows.
	/// </summary>
	public enum MessageBoxType
	{
		OK,
		OKCancel,
		YesNo
	}

	public enum MessageBoxResult
	{
		Yes,
		No
	}

	/// <summary>
	/// Called with the answer when a message box closes.
	/// </summary>
	public delegate void MessageBoxCallback(MessageBoxResult res);
}
