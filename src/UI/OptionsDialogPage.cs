namespace ShipHo.UI
{
	/// <summary>
	/// The pages of the options dialog; the names are the page buttons' captions.
	/// </summary>
	public enum OptionsDialogPage
	{
		Video,
		Profile,
		Updates,
		Music
	}
}
