namespace ShipHo.Util
{
	/// <summary>
	/// Ambient sounds play when added and may loop; random sounds replay at random periods.
	/// </summary>
	public enum SoundType
	{
		Ambient,
		Random
	}
}
