using System;
using System.Collections;

using Microsoft.DirectX.DirectPlay;

using ShipHo.Common;
using ShipHo.Gameplay;
using ShipHo.UI;

namespace ShipHo.NetPlay
{
	/// <summary>
	/// Processes network-related commands
	/// </summary>
	public class NetworkEngine : IUpdateable
	{
		#region Default Engine

		/// <summary>
		/// One engine serves every network game; per-game state lives in the fields below and is
		/// reset when a session is hosted or joined.
		/// </summary>
		private static NetworkEngine defaultEngine = new NetworkEngine();
		/// <summary>The default NetworkEngine instance</summary>
		public static NetworkEngine DefaultEngine
		{
			get { return defaultEngine; }
		}

		// the game that is currently being executed by this engine
		private Game currentGame;
		/// <summary>The currently executed game</summary>
		public Game CurrentGame
		{
			get { return currentGame; }
			set { currentGame = value; }
		}

		/// <summary>The scene in which the currently executed game is played</summary>
		public Scene CurrentScene
		{
			// Throws if no game has been assigned yet.
			get { return currentGame.Scene; }
		}

		/// <summary>Gets the player's entity</summary>
		public MobileEntity PlayerEntity
		{
			get { return CurrentScene.LocalPlayerShip; }
		}

		#endregion

		#region private members

		private Peer connection = null;
		private Address deviceAddress = null;
		private bool connected = false;
		private bool connecting = false;
		private bool isHost = false;

		private bool shouldHost = false;
		private bool shouldJoin = false;

		private bool shouldDispose = false;

		private bool disposing = false;
		private bool disposed = false;

		private bool lookingForHost = false;
		private bool firstPlayer = true;

		/// <summary>
		/// Stays -1 until connect completes or the host sees its own player created.
		/// </summary>
		private int localPlayerID = -1;

		private Hashtable networkPlayerControllers = new Hashtable();

		/// <summary>
		/// Guaranteed delivery; NoLoopback keeps this peer from receiving its own messages.
		/// </summary>
		private SendFlags defaultSendFlags = SendFlags.NoLoopback | SendFlags.Guaranteed;

		#endregion

		#region constructors

		/// <summary>
		/// Gets a new instance of the NetworkEngine class
		/// </summary>
		public NetworkEngine()
		{
		}

		#endregion
		
		#region session

		/// <summary>
		/// Hosts a network session
		/// </summary>
		public void HostSession()
		{
			// Work is deferred to Update, which runs the DirectPlay setup on the frame loop.
			shouldHost = true;
		}

		/// <summary>
		/// Implements HostSession commands
		/// </summary>
		public void HostSessionImpl()
		{
			isHost = true;
			InitializeDirectPlay( true );
		}

		/// <summary>
		/// Joins an available session
		/// </summary>
		public void JoinSession()
		{
			// OnFindHost ignores responses unless this flag is set.
			lookingForHost = true;
			shouldJoin = true;
		}

		/// <summary>
		/// Implements JoinSession commands
		/// </summary>
		public void JoinSessionImpl()
		{
			connecting = false;
			InitializeDirectPlay( false );
		}

		#endregion

		#region Message sending

		/// <summary>
		/// Sends a message to the other playes in the game
		/// </summary>
		public void SendMessage( NetworkMessageType type )
		{
			// Calls while tearing down or after teardown are dropped, and send errors are
			// swallowed, so sends fail silently.
			if ( disposing || disposed )
				return;

			try
			{
				if ( connected == true && connection != null )
				{
					NetworkPacket packet = new NetworkPacket();
					packet.Write( type );

					// Player ID 0 targets everyone in the session.
					connection.SendTo( 0, packet, 0, defaultSendFlags );
				}
			}
			catch ( Exception )
			{
			}
		}

		/// <summary>
		/// Sends a message to the other playes in the game
		/// </summary>
		public void SendMessage( NetworkMessageType type, ValueType data )
		{
			if ( disposing || disposed )
				return;

			try
			{
				if ( connected == true && connection != null )
				{
					NetworkPacket packet = new NetworkPacket();
					packet.Write( type );
					packet.Write( data );

					connection.SendTo( 0, packet, 0, defaultSendFlags );
				}
			}
			catch ( Exception )
			{
			}
		}

		/// <summary>
		/// Sends a message to the other playes in the game
		/// </summary>
		public void SendMessage( int playerID, NetworkMessageType type, ValueType data )
		{
			if ( disposing || disposed )
				return;

			try
			{
				if ( connected == true && connection != null )
				{
					NetworkPacket packet = new NetworkPacket();
					packet.Write( type );
					packet.Write( data );

					connection.SendTo( playerID, packet, 0, defaultSendFlags );
				}
			}
			catch ( Exception )
			{
			}
		}

		/// <summary>
		/// Sends a message to the other playes in the game
		/// </summary>
		public void SendMessage( NetworkMessageType type, string text )
		{
			if ( disposing || disposed )
				return;

			try
			{
				if ( connected == true && connection != null )
				{
					NetworkPacket packet = new NetworkPacket();
					packet.Write( type );
					packet.Write( text );

					connection.SendTo( 0, packet, 0, defaultSendFlags );
				}
			}
			catch ( Exception )
			{
			}
		}

		#endregion

		#region connection

		private void InitializeDirectPlay( bool host )
		{
			this.disposed = false;
			this.disposing = false;
			// The players, ids and requests of an earlier session are forgotten.
			this.isHost = host;
			this.firstPlayer = true;
			this.localPlayerID = -1;
			this.shouldDispose = false;
			this.networkPlayerControllers.Clear();
			try
			{
				// Handlers are attached before Host or FindHosts so no early event is missed.
				connection = new Peer();
				// setup event handlers
				connection.ConnectComplete += new ConnectCompleteEventHandler( OnConnectComplete );
				connection.FindHostResponse += new FindHostResponseEventHandler( OnFindHost );
				connection.Receive += new ReceiveEventHandler( OnDataReceive );
				connection.SessionTerminated += new SessionTerminatedEventHandler( OnSessionTerminate );
				connection.HostMigrated += new HostMigratedEventHandler( OnHostMigrate );
				connection.PlayerCreated += new PlayerCreatedEventHandler( connection_PlayerCreated );
				connection.PlayerDestroyed += new PlayerDestroyedEventHandler( connection_PlayerDestroyed );

				// Check that the provider we support is valid
				IsServiceProviderValid( Address.ServiceProviderTcpIp ); //This is probably installed

				// Create device address
				deviceAddress = new Address();
				deviceAddress.ServiceProvider = Address.ServiceProviderTcpIp;

				// prepare app description
				ApplicationDescription appDesc = new ApplicationDescription();
				appDesc.SessionName = "Ship Ho! test session (Harbor)";
				// Peers find each other only when they use this same application GUID.
				appDesc.GuidApplication = new Guid( 41039, 1702, 1503, 178, 101, 32, 13, 121, 230, 109, 59 );

				// start/join session
				if ( host == true )
				{
					try
					{
						// MigrateHost lets another peer take over when the host leaves;
						// OnHostMigrate follows that.
						appDesc.Flags = SessionFlags.MigrateHost;
						connection.Host( appDesc, deviceAddress );
						// Only the host marks itself connected here; a joiner waits for
						// OnConnectComplete.
						connected = true;
					}
					catch ( Exception exp )
					{
						// The game still starts, alone; the player is told no session was opened.
						MessageBox.Show( MessageBoxType.OK, "The game could not be hosted:\n\n" + exp.Message );
					}
				}
				else
				{
					try
					{
						// Search for sessions on the given Ip Address.
						connection.FindHosts( 
														appDesc,          // match our application GUID
														null,
														deviceAddress,
														null, 
														0,					
														0,
														0,
														FindHostsFlags.Sync
													);
					}
					catch {}
				}
			}
			catch ( Exception exp )
			{
				MessageBox.Show( MessageBoxType.OK,
					"An exotic error occured while initializing DirectPlay:\n\n" + exp );

			}
		}				

		/// <summary>
		/// Handles the FindHostResponse event
		/// </summary>
		private void OnFindHost( object sender, FindHostResponseEventArgs e )
		{
			try
			{
				if ( lookingForHost == false )
					return;

				if ( this.connected == true )
					return;

				// Only the first response is used; later ones arrive while connecting is already
				// true.
				if ( this.connecting == true )
					return; // we found 2 servers, and can only connect to one

				connecting = true;
				( (Peer)sender ).Connect( e.Message.ApplicationDescription,
					e.Message.AddressSender, e.Message.AddressDevice, null, ConnectFlags.OkToQueryForAddressing );

			}
			catch {}
		}
		
		/// <summary>
		/// Handles the OnConnectComplete event
		/// </summary>
		private void OnConnectComplete( object sender, ConnectCompleteEventArgs e )
		{
			connecting = false;
			if ( e.Message.ResultCode == ResultCode.Success )
			{
				// On success the local ID is known only now, so the announce is built after it is
				// set.
				localPlayerID = e.Message.LocalPlayerId;
				connected = true;

				lookingForHost = false;

				PlayerAnnounce pa;
				// Throws if no profile is active; the event handler does not catch it.
				pa.ShipType = Profile.CurrentProfile.ShipType;
				pa.PlayerID = localPlayerID;
				pa.InitialPosition = PlayerEntity.Position;
				pa.InitialDirection = PlayerEntity.CurrentDirection;
				pa.InitialSpeed = PlayerEntity.CurrentSpeed;
				pa.ShipStats = Profile.CurrentProfile.ShipStats;

				SendMessage( NetworkMessageType.PlayerAnnounce, pa );
			}
			else
			{
				connected = false;
				lookingForHost = false;
			}
		}
		
		#endregion

		#region packets

		/// <summary>
		/// Handles the OnDataReceive event
		/// </summary>
		private void OnDataReceive( object sender, ReceiveEventArgs e )
		{
			try
			{
				int senderID = e.Message.SenderID;
				// Messages from this peer itself are ignored.
				if ( localPlayerID == senderID )
					return;

				NetworkPlayerController controller = GetController( senderID );

				// Every packet starts with the message type, then its payload in the order the
				// SendMessage overloads wrote it.
				NetworkMessageType type = (NetworkMessageType)e.Message.ReceiveData.Read( typeof( NetworkMessageType ) );
				
				switch ( type )
				{
					case NetworkMessageType.PlayerAnnounce:
						PlayerAnnounce pa = (PlayerAnnounce)e.Message.ReceiveData.Read( typeof( PlayerAnnounce ) );
						// A repeated announce from the same ID makes Hashtable.Add throw, which
						// the catch swallows, leaving the player unchanged.
						AddPlayer( pa.PlayerID, pa );

						if ( this.isHost == true )
						{
							// The host tells the newcomer about every known player and itself, so
							// a late joiner sees all ships.
							SendInfoOnOtherPlayers( senderID );
						}
						break;
					case NetworkMessageType.Fire:
						// Commands from senders not yet announced are dropped.
						if ( controller != null )
							controller.Fire = true;
						break;
					case NetworkMessageType.SpecialAction:
						if ( controller != null )
							controller.SpecialAction = true;
						break;
					case NetworkMessageType.ShipUpdate:
						if ( controller != null )
						{
							ShipUpdate shipUpdate = (ShipUpdate)e.Message.ReceiveData.Read( typeof( ShipUpdate ) );

							controller.SetMovementParameters( shipUpdate.Position, shipUpdate.Speed, shipUpdate.Direction );
						}
						break;
				}
			}
			catch ( Exception )
			{
			}
		}

		private void SendInfoOnOtherPlayers( int targetID )
		{
			foreach ( int playerID in networkPlayerControllers.Keys )
			{
				if ( playerID == targetID )
					continue;

				NetworkPlayerController controller = GetController( playerID );
				// Sends the announce AddPlayer stored when that player joined.
				SendMessage( targetID, NetworkMessageType.PlayerAnnounce, controller.Announce );
			}

			{
				PlayerAnnounce pa;
				pa.PlayerID = localPlayerID;
				pa.ShipType = Profile.CurrentProfile.ShipType;
				pa.InitialPosition = PlayerEntity.Position;
				pa.InitialDirection = PlayerEntity.CurrentDirection;
				pa.InitialSpeed = PlayerEntity.CurrentSpeed;
				pa.ShipStats = Profile.CurrentProfile.ShipStats;

				SendMessage( targetID, NetworkMessageType.PlayerAnnounce, pa );
			}
		}

		private NetworkPlayerController GetController( int playerID )
		{
			if ( networkPlayerControllers.ContainsKey( playerID ) )
				return (NetworkPlayerController)networkPlayerControllers[playerID];
			else
				return null;
		}

		private void AddPlayer( int playerID, PlayerAnnounce pa )
		{
			Ship playerShip;
			switch ( pa.ShipType )
			{
				case ShipType.PirateShip:
					playerShip = new PirateShip();
					break;
				case ShipType.RobotSub:
					playerShip = new RobotSub();
					break;
				// An unknown ship type is ignored and no controller is registered.
				default:
					return;
			}

			NetworkPlayerController controller = new NetworkPlayerController();
			networkPlayerControllers.Add( playerID, controller );
			controller.Announce = pa;
			controller.NetworkPlayerShip = playerShip;
			controller.SetMovementParameters( pa.InitialPosition, pa.InitialSpeed, pa.InitialDirection );

			playerShip.Controller = controller;
			playerShip.ApplyStats( pa.ShipStats );

			CurrentScene.AddShip( playerShip );
		}

		#endregion

		#region disconnecting

		/// <summary>
		/// Handles the OnSessionTerminate event
		/// </summary>
		private void OnSessionTerminate( object sender, SessionTerminatedEventArgs e )
		{
			Disconnect();
		}

		/// <summary>
		/// Handles the OnHostMigrate event
		/// </summary>
		private void OnHostMigrate( object sender, HostMigratedEventArgs e )
		{
			if ( e.Message.NewHostID == this.localPlayerID )
			{
				// The old host left, so we're the new host
				isHost = true;
				// firstPlayer is cleared so connection_PlayerCreated cannot overwrite the ID kept
				// from connecting.
				firstPlayer = false;
			}
			else
			{
				isHost = false;
			}
		}

		private void Disconnect()
		{
			if ( disposing == true || disposed == true )
				return;
			// Guards against re-entry, for example when session termination comes in while
			// DisposeImpl is running.
			disposing = true;
			
			try
			{
				try
				{
					connection.CancelAsyncOperation( CancelFlags.AllOperations );
				}
				catch {}
				
				// Close our connection
				connection.Dispose( true );
				connection = null;

				deviceAddress.Dispose();
				deviceAddress = null;
			}
			catch {}
			finally
			{
				// These always run, so the engine ends up disposed even if cleanup threw part way.
				connected = false;
				disposing = false;
				disposed = true;
			}
		}

		/// <summary>
		/// Checks to see if the service provider is installed
		/// </summary>        
		private bool IsServiceProviderValid( Guid provider )
		{
			// Enumerate service providers
			ServiceProviderInformation[] sp = connection.GetServiceProviders( false );

			foreach( ServiceProviderInformation info in sp ) 
				if( info.Guid == provider )
					return true; // Only return true if the actual service provider is installed

			// Shouldn't be able to get here if it is installed
			return false;
		}

		private void connection_PlayerCreated( object sender, PlayerCreatedEventArgs e )
		{
			// The first player created on a host is taken to be the host itself.
			if ( isHost == true && firstPlayer == true )
			{
				localPlayerID = e.Message.PlayerID;
				firstPlayer = false;
			}
		}

		#endregion

		#region commands

		/// <summary>
		/// Executes disposing
		/// </summary>
		public void Dispose()
		{
			shouldDispose = true;
		}

		/// <summary>
		/// Implements the Dispose command
		/// </summary>
		public void DisposeImpl()
		{
			try
			{
				Disconnect();
			}
			catch ( Exception )
			{
			}
		}

		#endregion

		#region Update

		/// <summary>
		/// Should be called every frame to update the network engine
		/// </summary>
		public void Update( SceneInformation info )
		{
			try
			{
				// Dispose is honoured even when the connection is already gone (the host left, or
				// no host was found); ship updates are sent only while connected.
				if ( shouldDispose == true || ( connected == true && PlayerEntity != null && connection != null ) )
				{
					if ( shouldDispose == true )
					{
						DisposeImpl();
						shouldDispose = false;

						// The game is cleared only after the connection is gone.
						currentGame.FinalizeEnd();
					}
					else
					{
						ShipUpdate su;
						su.Direction = PlayerEntity.CurrentDirection;
						su.Position = PlayerEntity.Position;
						su.Speed = PlayerEntity.CurrentSpeed;

						// Sent every frame with guaranteed delivery; receivers keep only the
						// latest values.
						SendMessage( NetworkMessageType.ShipUpdate, su );
					}
				}
				else if ( shouldJoin == true )
				{
					JoinSessionImpl();
					shouldJoin = false;

					// Start comes after the join attempt; the game plays even if no host was
					// found.
					CurrentGame.Start();
				}
				else if ( shouldHost == true )
				{
					HostSessionImpl();
					shouldHost = false;

					CurrentGame.Start();
				}
			}
			catch ( Exception )
			{
			}
		}

		#endregion

		private void connection_PlayerDestroyed( object sender, PlayerDestroyedEventArgs e )
		{
			int playerID = e.Message.PlayerID;

			NetworkPlayerController controller = GetController( playerID );
			if ( controller != null )
			{
				if ( controller.NetworkPlayerShip != null )
					CurrentScene.RemoveShip( controller.NetworkPlayerShip );

				networkPlayerControllers.Remove( playerID );
			}
		}
	}
}
