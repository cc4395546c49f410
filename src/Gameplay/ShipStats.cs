using System;
using Microsoft.DirectX;

namespace ShipHo.Gameplay
{
	/// <summary>
	/// Represents the maximum characteristics of a ship
	/// </summary>
	[Serializable()]
	public struct ShipStats
	{
		#region public members

		/// <summary>The maximum hit points of the ship</summary>
		public int MaxHitPoints;

		/// <summary>The fire power of the ship</summary>
		public float FirePower;

		/// <summary>The range of the ship</summary>
		public float Range;

		/// <summary>The maximum speed of the ship</summary>
		public float MaxSpeed;

		/// <summary>The agility of the ship</summary>
		public Vector3 Agility;

		/// <summary>The acceleration of the ship</summary>
		public float Acceleration;

		/// <summary>The deceleration of the ship</summary>
		public float Deceleration;

		/// <summary>The mines' power</summary>
		public float MinePower;

		/// <summary>The speed at which the ship descends</summary>
		public float DiveSpeed;

		#endregion

		#region constructors

		/// <summary>
		/// Gets a new instance of the ShipStats struct
		/// </summary>
		public ShipStats( int maxHitPoints, float firePower, float range, float maxSpeed, Vector3 agility, float acceleration, float deceleration, float minePower, float diveSpeed )
		{
			// Every field is assigned because a struct constructor must set all of them.
			this.MaxHitPoints = maxHitPoints;
			this.FirePower = firePower;
			this.Range = range;
			this.MaxSpeed = maxSpeed;
			this.Agility = agility;
			this.Acceleration = acceleration;
			this.Deceleration = deceleration;
			this.MinePower = minePower;
			this.DiveSpeed = diveSpeed;
		}

		#endregion

		#region default

		/// <summary>
		/// Gets the Ship Ho! default stats: 5 hit points, torpedo range, the title scene's speed and
		/// agility, and the submarine's dive speed.
		/// </summary>
		public static ShipStats Default = new ShipStats( 5, 1f, 1500f, 100f, new Vector3( 2.5f, 2.5f, 2.5f ), 20f, 20f, 1f, 4.875f );

		#endregion
	}
}
