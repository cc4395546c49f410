using Microsoft.DirectX;

using ShipHo.Gameplay;

namespace ShipHo.NetPlay
{
	/// <summary>
	/// The first thing in every packet; the payload that follows depends on it.
	/// </summary>
	public enum NetworkMessageType
	{
		PlayerAnnounce,
		Fire,
		SpecialAction,
		ShipUpdate
	}

	/// <summary>
	/// Tells the other players about a player and the ship it sails.
	/// </summary>
	public struct PlayerAnnounce
	{
		public int PlayerID;
		public ShipType ShipType;
		public Vector3 InitialPosition;
		public Vector3 InitialDirection;
		public float InitialSpeed;
		public ShipStats ShipStats;
	}

	/// <summary>
	/// A player's latest movement.
	/// </summary>
	public struct ShipUpdate
	{
		public Vector3 Position;
		public Vector3 Direction;
		public float Speed;
	}
}
