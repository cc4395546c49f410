using ShipHo.Common;
using Microsoft.DirectX;

namespace ShipHo.NetPlay
{
	/// <summary>
	/// Controls a ship on behalf of a player in a network game.
	/// </summary>
	public class NetworkPlayerController : IController
	{
		private PlayerAnnounce pa;
		/// <summary>Gets or sets player's announcement</summary>
		public PlayerAnnounce Announce
		{
			get { return pa; }
			set { pa = value; }
		}

		/// <summary>The ship this controller will control</summary>
		private Ship networkPlayerShip = null;
		public Ship NetworkPlayerShip
		{
			get { return this.networkPlayerShip; }
			set { networkPlayerShip = value; }
		}

		private Vector3 position = Vector3.Empty;
		private float currentSpeed = 0f;
		private Vector3 currentDirection = Vector3.Empty;
		/// <summary>
		/// Starts true so nothing overwrites the ship until the first update arrives.
		/// </summary>
		private bool parametersSetOnEntity = true;

		/// <summary>
		/// Sets movement parameters for the next Control call
		/// <param name="position">The new position of the ship</param>
		/// <param name="speed">The new speed of the ship</param>
		/// <param name="direction">The direction in which the ship is heading</param>
		/// </summary>
		public void SetMovementParameters( Vector3 position, float speed, Vector3 direction )
		{
			// Only the latest values are kept; earlier updates between two Control calls are
			// discarded.
			this.parametersSetOnEntity = false;
			this.position = position;
			this.currentSpeed = speed;
			this.currentDirection = direction;
		}

		private bool fire = false;
		/// <summary>Executes a ship shot</summary>
		public bool Fire
		{
			get { return this.fire; }
			set { this.fire = value; }
		}

		private bool specialAction = false;
		/// <summary>Executes the ship's secondary action</summary>
		public bool SpecialAction
		{
			get { return this.specialAction; }
			set { this.specialAction = value; }
		}

		/// <summary>
		/// Gets a new instance of the NetworkPlayerController class
		/// </summary>
		public NetworkPlayerController()
		{
		}

		/// <summary>
		/// Updates the controller pertaining to the network player's status.
		/// </summary>
		/// <param name="me">The controlled MobileEntity</param>
		/// <param name="info">The SceneInformation to use for behaviour formulation</param>
		public void Control( MobileEntity me, SceneInformation info )
		{
			// Network values are applied once per update, so the ship moves freely between
			// updates.
			if ( parametersSetOnEntity == false )
			{
				me.SetMovementParameters( position, currentSpeed, currentDirection );
				parametersSetOnEntity = true;
			}

			Ship player = me as Ship;
			if (player != null)
			{
				if (fire == true)
				{
					player.Fire();
					// Fire and special action are one-shot: each received message triggers at most
					// one action.
					fire = false;
				}

				if (specialAction == true)
				{
					player.DoSpecialAction();
					specialAction = false;
				}
			}
		}

	}
}
