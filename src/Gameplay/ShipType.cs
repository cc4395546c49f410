namespace ShipHo.Gameplay
{
	/// <summary>
	/// The kinds of ship a player can sail.
	/// </summary>
	public enum ShipType
	{
		PirateShip,
		RobotSub
	}
}
