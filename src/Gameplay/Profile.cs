using System;
using System.IO;
using System.Collections;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

using Microsoft.DirectX;

using ShipHo.Common;
using ShipHo.UI;

namespace ShipHo.Gameplay
{
    /// <summary>
	/// Contains wtatistics about a player
    /// </summary>
    [ Serializable() ]
    public struct PlayerStats
    {
        /// <summary>The amount of time played</summary>
        public double TimePlayed;
		/// <summary>The amount of kills against humans</summary>
        public int HumanKills;
		/// <summary>The amount of kills against AI</summary>
        public int AIKills;
		/// <summary>Amount of times killed</summary>
        public int Deaths;
		/// <summary>Amount of money won</summary>
		public int MoneyWon;
		/// <summary>Amount of bullets fired</summary>
		public int ShotsFired;
		/// <summary>Amount of bullets that hit something</summary>
		public int ShotsHit;

		/// <summary>An empty PlayerStats structure</summary>
		public static PlayerStats Empty;
		/// <summary>
		/// Gets a new instance of the PlayerStats struct
		/// </summary>
		public PlayerStats( double timePlayed, int aIKills, int humanKills, int deaths, int moneyWon, int shotsFired, int shotsHit )
        {
            this.TimePlayed = timePlayed;
            this.AIKills = aIKills;
            this.HumanKills = humanKills;
            this.Deaths = deaths;
			this.MoneyWon = moneyWon;
			this.ShotsFired = shotsFired;
			this.ShotsHit = shotsHit;
        }
    }

    /// <summary>
	/// Stores ShipHo! gameplay state information
    /// </summary>
    [Serializable()]
    public class Profile
    {
        /// <summary>
		/// Occurs when the currently active profile changes
        /// </summary>
        public static event System.EventHandler ProfileChanged;

		/// <summary>
		/// Every profile file lives in this folder, named after the profile with a ".profile"
		/// extension.
		/// </summary>
		private static string ProfilesPath = ShipHo.RootPath + @"Profiles\";

		// Full path of this profile, including filename
        private string ProfileFile
        {
            get { return ProfilesPath + name + ".profile"; }
        }

		// gets the filename of the image file that is loaded when we need this profile's
		// tag.
		private string tagFile = null;

        private string name;
		/// <summary>The profile's name</summary>
        public string Name
        {
            get { return name; }
        }

        private ShipType shipType;
        /// <summary>
		/// Gets the profile's ship type
        /// </summary>
        public ShipType ShipType
        {
            get { return shipType; }
        }

		/// <summary>Gets the filename of the image file used for this profile's tag.</summary>
		public string TagFile
		{
			get
			{
				if ( tagFile == null )
				{
					// Built from the name once and cached; this is a resource name, not a path
					// under ProfilesPath.
					tagFile = @"Tags\" + Name + ".png";
				}
				return tagFile;
			}
		}

        private ShipStats shipStats = ShipStats.Default;
		/// <summary>
		/// Gets or sets the profile's ship stats
		/// </summary>
        public ShipStats ShipStats
        {
			get { return shipStats; }
			set { shipStats = value; }
		}

		private int money = 0;
		/// <summary>
		/// Gets or sets the profile's current amount of gold coins.
		/// </summary>
		public int Money
		{
			get { return money; }
			set { money = value; }
		}

		/// <summary>
		/// Session stats are not written to disk; Save folds them into the career stats first, so a
		/// loaded profile starts with an empty session.
		/// </summary>
		[NonSerialized()]
		private PlayerStats sessionStats = PlayerStats.Empty;
        /// <summary>
		/// Gets or sets the profile's player statistics for the current session
        /// (up to the last Save operation)
        /// </summary>
        public PlayerStats SessionStats
        {
			get { return sessionStats; }
			set { sessionStats = value; }
		}

		private PlayerStats carreerStats = PlayerStats.Empty;
		/// <summary>
		/// Gets or sets the profile's player statistics for all sessions
		/// </summary>
		public PlayerStats CarreerStats
		{
			get { return carreerStats; }
			set { carreerStats = value; }
		}

		/// <summary>
		/// Gets a new instance of the Profile class
		/// </summary>
        private Profile( string name, ShipType shipType )
        {
            this.name = name;
            this.shipType = shipType;
		}

		#region Current profile

        private static Profile currentProfile = null;
		/// <summary>
		/// Gets or sets the currently active profile. If no profile is active, null is
		/// returned.
		/// </summary>
        public static Profile CurrentProfile
        {
            get { return currentProfile; }
            set
            {
                // The outgoing profile is saved first, which also moves its session stats into its
                // career stats.
                if ( currentProfile != null )
                {
					currentProfile.Save();
                }
                currentProfile = value;

				// A different profile may have a different tag, so UseCustomTag must look again.
				CheckForTagFile = true;

                // Raised even when value is null, when a subscriber is attached.
                if ( ProfileChanged != null )
                    ProfileChanged( value, new System.EventArgs() );
            }
		}

		/// <summary>Gets a list of all available profiles.</summary>
		public static ArrayList GetProfiles()
		{
			string[] allProfileFiles = Directory.GetFiles( ProfilesPath, "*.profile" );

			ArrayList profiles = new ArrayList();

			foreach ( string profileFile in allProfileFiles )
			{
				// Unreadable or rejected files come back null and are left out of the list.
				Profile profile = LoadProfile( profileFile );
				if ( profile != null )
				{
					profiles.Add( profile );
				}
			}

			return profiles;
		}

		/// <summary>
		/// Activates profile by identified by its name
		/// </summary>
		public static void Activate( string name )
		{
			try
			{
				// A missing or unreadable file leaves the current profile unchanged; any exception
				// is swallowed.
				Profile profile = LoadProfile( ProfilesPath + name + ".profile" );

				if ( profile != null )
					CurrentProfile = profile;
			}
			catch { }
		}

		#endregion

		#region Profile tag

		private static bool tagFileExists = false;
		private static bool mustCheckTagFile = true;

		/// <summary>
		/// Gets or sets whether the file in Profile.TagFile should
		/// be checked before using it again. Set in to true in
		/// Profile.CurrentProfile.set.
		/// </summary>
		public static bool CheckForTagFile
		{
			get { return mustCheckTagFile; }
			set { mustCheckTagFile = value; }
		}

		/// <summary>Specifies whether the tag in Profile.CurrentProfile must be used.</summary>
		public static bool UseCustomTag
		{
			get
			{
				if ( CurrentProfile == null )
					return false;

				if ( mustCheckTagFile == true )
				{
					// The flag is never reset here, so the resource lookup repeats on each read.
					tagFileExists = ResourceManager.DefaultManager.ResourceExists( CurrentProfile.TagFile );					
				}
				
				return tagFileExists;
			}
		}

		#endregion

        #region Load, Create and Save

		// Only lets the types a profile consists of be deserialized
		private sealed class ProfileBinder : SerializationBinder
		{
			public override Type BindToType( string assemblyName, string typeName )
			{
				// Anything outside these types, including the profile's nested field types, aborts
				// deserialization with an exception.
				Type[] allowedTypes = new Type[] { typeof( Profile ), typeof( PlayerStats ), typeof( ShipStats ), typeof( ShipType ), typeof( Vector3 ) };

				foreach ( Type type in allowedTypes )
				{
					if ( type.FullName == typeName )
						return type;
				}

				throw new SerializationException( "Unexpected type in profile: " + typeName );
			}
		}

        private static Profile LoadProfile( string file )
        {
			// load existing profile here
            Profile result;
            FileStream fs = null;
            try
            {
				fs = new FileStream( file, FileMode.Open, FileAccess.Read );
				BinaryFormatter formatter = new BinaryFormatter();
				formatter.Binder = new ProfileBinder();
				result = (Profile) formatter.Deserialize( fs );
				fs.Close();
				return result;
            }
            catch ( Exception )
            {
                if ( fs != null )
                    fs.Close();
                return null;
            }
        }
        
        /// <summary>
		/// Creates a new profile with the specified name
		/// and ship type
        /// </summary>
        public static Profile Create( string name, ShipType shipType )
        {
			Profile profile = new Profile( name, shipType );

			// An existing file with the same name makes Create return null rather than overwrite
			// it.
			if ( File.Exists( profile.ProfileFile ) == false )
			{
				profile.Save();
				return profile;
			}
			else
			{
				return null;
			}
        }

        /// <summary>
		/// Saves the current profile
        /// </summary>
        public void Save()
        {
            FileStream fs = null;
            try
            {
				// Stats are merged before writing, so they are counted even when the write then
				// fails; repeated saves add only what accumulated since the last one.
				AddSessionStatsToCarreerStats();

				// FileMode.Create truncates any existing profile of this name.
				fs = new FileStream( ProfileFile, FileMode.Create, FileAccess.Write );
				BinaryFormatter formatter = new BinaryFormatter();
				formatter.Serialize( fs, this );
				fs.Close();
            }
			catch ( Exception ex )
			{
				if ( fs != null )
					fs.Close();
				MessageBox.Show( MessageBoxType.OK, "Error saving profile '" + Name + "':\n\n" + ex );
			}
        }
		
		/// <summary>
		/// Since we're saving, the current session is now considered "done".
		/// We must calc the new carreer stats using the current session.
		/// </summary>
		private void AddSessionStatsToCarreerStats()
		{
			PlayerStats carreerStats = CarreerStats;
			PlayerStats sessionStats = SessionStats;

			carreerStats.AIKills += sessionStats.AIKills;
			carreerStats.Deaths += sessionStats.Deaths;
			carreerStats.HumanKills += sessionStats.HumanKills;
			carreerStats.MoneyWon += sessionStats.MoneyWon;
			carreerStats.TimePlayed += sessionStats.TimePlayed;

			carreerStats.ShotsFired += sessionStats.ShotsFired;
			carreerStats.ShotsHit += sessionStats.ShotsHit;
			this.CarreerStats = carreerStats;

			// Reset so the next Save does not add the same session twice.
			this.SessionStats = PlayerStats.Empty;
		}

        #endregion
	}
}
