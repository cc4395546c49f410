/*
 * Builds a form where the player types a name and picks a ship type, then creates and activates a
 * profile with them. Reset must run before the dialog is shown, since it creates the controls the
 * click handlers read. On success the main menu closes its sub-dialog, and Cancel returns it to
 * the profiles list.
 */
using System;

using Microsoft.DirectX.Direct3D;

using Microsoft.Samples.DirectX.UtilityToolkit;

using ShipHo.Common;
using ShipHo.UI;
using ShipHo.Gameplay;

namespace ShipHo.UI
{
	/// <summary>
	/// Dialog in which a new profile is created.
	/// </summary>
	public class CreateProfileDialog : Dialog
	{
		private MainMenuDialog mainMenu;
		private ProfilesDialog profilesDialog;
		private EditBox playerName;
		private ComboBox shipType;

		public CreateProfileDialog( Framework framework, MainMenuDialog mainMenu, ProfilesDialog profilesDialog ) : base( framework )
		{
			this.mainMenu = mainMenu;
			this.profilesDialog = profilesDialog;
		}

		#region Reset

		public void Reset()
		{
			SetBackgroundColors( ColorValue.FromArgb( unchecked( (int)0xAA000000 ) ) );

			int w = this.Width;
			int h = this.Height;
			
			int buttonWidth = 110;
			int buttonHeight = 40;

			int buttonCount = 2;

			// Spreads the gaps evenly around both buttons: with a width of 400, (400 - 220) / 3 =
			// 60, so the buttons start at x = 60 and x = 230.
			int buttonBuffer = (w - buttonCount*buttonWidth)/(buttonCount+1);

			int buttonX = buttonBuffer;
			int buttonY = h - 50;

			int ID = 0;

			// Each Reset starts from an empty dialog, with control IDs counting up from 0 again.
			RemoveAllControls();

			Button createButton = this.AddButton(ID++, "Create profile", buttonX, buttonY, buttonWidth, buttonHeight, System.Windows.Forms.Keys.None, true );
			createButton.Click += new EventHandler(createButton_Click);
			buttonX += buttonWidth + buttonBuffer;

			Button cancelButton = this.AddButton(ID++, "Cancel", buttonX, buttonY, buttonWidth, buttonHeight, System.Windows.Forms.Keys.None, false );
			cancelButton.Click += new EventHandler(cancelButton_Click);

			AddStatic( ID++, "Player name: ", 10, 20, ( Width - 40 ) / 2, 22 );
			this.playerName = this.AddEditBox( ID++, "", Width / 2 + 10, 20, ( Width - 40 ) / 2, 30 );
			AddStatic( ID++, "Ship type: ", 10, 70, (Width - 40)/2, 22);
			this.shipType = this.AddComboBox( ID++, Width/2 + 10, 70, ( Width - 40 )/2, 30);
			this.shipType.AddItem("Pirate ship", ShipType.PirateShip );
			this.shipType.AddItem("Robot submarine", ShipType.RobotSub );
		}

		#endregion
		
		#region EventHandlers

		private void createButton_Click(object sender, EventArgs e)
		{
			if ( this.playerName.Text.Trim().Length == 0 )
			{
				MessageBox.Show( MessageBoxType.OK, "Please enter a long player name" );
				return;
			}
			else if ( this.playerName.Text.IndexOfAny( new char[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' } ) > -1 )
			{
				MessageBox.Show( MessageBoxType.OK, "A player name may not contain \nany of the following characters:\n\n \\  /  :  *  ?  \"  <  >  | ");
				return;
			}

			string name = this.playerName.Text.Trim();
			// Returns the ShipType value that Reset stored with each combo item.
			ShipType type = (ShipType)this.shipType.GetSelectedData();
			
			// Create returns null when a file with this name already exists; otherwise it saves
			// the new profile first.
			Profile profile = Profile.Create( name, type );
			if ( profile == null )
			{
				MessageBox.Show( MessageBoxType.OK, "A profile with that name already exists" );
			}
			else
			{
				// Assigning CurrentProfile saves the previously active profile and raises
				// ProfileChanged.
				Profile.CurrentProfile = profile;
				profilesDialog.Reset();
				mainMenu.subDialogShowing = MainMenuSubDialog.None;
			}
		}
		
		private void cancelButton_Click(object sender, EventArgs e)
		{
			mainMenu.subDialogShowing = MainMenuSubDialog.ProfilesList;
		}

		#endregion
	}
}
