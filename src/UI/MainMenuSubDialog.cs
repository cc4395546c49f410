namespace ShipHo.UI
{
	/// <summary>
	/// The sub-dialog the main menu shows above itself.
	/// </summary>
	public enum MainMenuSubDialog
	{
		None,
		Network,
		ProfilesList,
		CreateProfile,
		Options
	}
}
