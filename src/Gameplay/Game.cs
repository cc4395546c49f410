using System;
using Microsoft.DirectX;

using ShipHo.Common;
using ShipHo.NetPlay;
using ShipHo.UI;

namespace ShipHo.Gameplay
{
	/// <summary>
	/// Manages a game of Ship Ho!
	/// </summary>
	public class Game
	{
		#region CurrentGame
		/// <summary>The subscriber for CurrentGameChanged</summary>
		public static event System.EventHandler CurrentGameChanged;

		// current game
		private static Game currentGame;
		/// <summary>The game that is currently played</summary>
		public static Game CurrentGame
		{
			get { return currentGame; }
			set
			{
				currentGame = value;
				// Raised on every assignment, including null, when a subscriber is attached.
				if ( CurrentGameChanged != null )
					CurrentGameChanged( value, new System.EventArgs() );
			}
		}

		/// <summary>Specifies whether a game is playing</summary>
		public static bool GamePlaying
		{
			get
			{
				if ( CurrentGame == null )
					return false;
				// A game that exists but was ended, or not yet started, reports false here.
				return CurrentGame.Playing;
			}
		}
		#endregion

		#region members

		// the scene in which the game is played
		private Scene scene;
        /// <summary>The scene in which the game is played</summary>
		public Scene Scene
		{
			get { return scene; }
		}

		// specifies whether the game is playing
		private bool playing = false;
        /// <summary>Specifies whether the game is playing</summary>
		public bool Playing
		{
			get { return playing; }
		}

		private bool networkGame = false;

		#endregion

		/// <summary>
		/// Gets a new instance of the Game class
		/// </summary>
		public Game( Scene scene )
		{
			this.scene = scene;
		}

		/// <summary>
		/// Ends this game instance
		/// </summary>
		public void End()
		{
			// Only network games own the shared engine; Dispose here just queues the teardown,
			// which Update carries out on a later frame.
			if ( networkGame == true )
			{
				NetworkEngine.DefaultEngine.Dispose();
			}
			playing = false;
		}

		/// <summary>
		/// Clears CurrentGame as well as the flag, so GamePlaying turns false; NetworkEngine.Update
		/// calls this once the connection is torn down.
		/// </summary>
		public void FinalizeEnd()
		{
			this.playing = false;
			Game.CurrentGame = null;
		}

		/// <summary>
		/// Starts playing this game instance
		/// </summary>
		public void Start()
		{
			// Setting CurrentGame raises CurrentGameChanged with this game as the sender.
			playing = true;
			Game.CurrentGame = this;
		}

		/// <summary>
		/// Hosts a game of Ship Ho! for online play
		/// </summary>
		public static Game HostNetworkGame()
		{
			GameScene scene = CreateNetworkGameScene();
			if ( scene.LocalPlayerShip == null )
				return null;

			Game game = new Game( scene );
			game.networkGame = true;

			// The engine must know the game before HostSession, since the queued host step later
			// calls CurrentGame.Start.
			NetworkEngine.DefaultEngine.CurrentGame = game;
			// Only sets a flag; the session is created by NetworkEngine.Update, which then starts
			// this game.
			NetworkEngine.DefaultEngine.HostSession();

			return game;
		}

		/// <summary>
		/// Joins a game of Ship Ho! for online play
		/// </summary>
		public static Game JoinNetworkGame()
		{
			GameScene scene = CreateNetworkGameScene();
			if ( scene.LocalPlayerShip == null )
				return null;

			Game game = new Game( scene );
			game.networkGame = true;

			NetworkEngine.DefaultEngine.CurrentGame = game;
			// Only sets flags; the search and connect happen in NetworkEngine.Update, which also
			// starts the game.
			NetworkEngine.DefaultEngine.JoinSession();

			return game;
		}

		private static GameScene CreateNetworkGameScene()
		{
			GameScene scene = new GameScene();
			if ( Profile.CurrentProfile != null )
			{
				// Pirate ship is the fallback for any ship type other than RobotSub.
				Ship localPlayerShip = new PirateShip();

				switch ( Profile.CurrentProfile.ShipType )
				{
					case ShipType.RobotSub:
						localPlayerShip = new RobotSub();
						break;
				}

				// The float controller is the secondary one, running beside the local human input.
				localPlayerShip.Controller = LocalHumanController.ActiveController;
				localPlayerShip.SecondaryController = FloatController.RandomController;
				// Position comes from the scene so each ship type gets its own start point.
				localPlayerShip.Position = scene.GetStartingLocation( Profile.CurrentProfile.ShipType );
				localPlayerShip.ApplyStats( Profile.CurrentProfile.ShipStats );

				scene.LocalPlayerShip = localPlayerShip;
			}
			else
			{
				MessageBox.Show( MessageBoxType.OK, "Please activate a profile before playing" );
				// The scene is returned without a local ship, and the caller starts no game.
				CurrentGame = null;
			}

			return scene;
		}
	}
}
