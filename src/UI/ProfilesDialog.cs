/*
 * Lists the saved profiles so the player can activate one or go to profile creation. Reset fills
 * the list from Profile.GetProfiles and preselects the entry whose name matches the current
 * profile. Activate sets Profile.CurrentProfile and closes this sub-dialog through the main menu's
 * subDialogShowing field; Create new switches that field to CreateProfile.
 */
using System;
using System.Collections;
using System.Drawing.Text;

using Microsoft.DirectX.Direct3D;
using Microsoft.Samples.DirectX.UtilityToolkit;

using ShipHo.Common;
using ShipHo.Gameplay;

namespace ShipHo.UI
{
	/// <summary>
	/// Class <c>ProfilesDialog</c> implements the game's profiles dialog.
	/// </summary>
	public class ProfilesDialog : Dialog
	{
		private	ListBox profilesBox;
		private MainMenuDialog mainMenu;
		
		public ProfilesDialog(Framework framework, MainMenuDialog mainMenu) : base(framework)
		{
			this.mainMenu = mainMenu;
		}

		public void Reset()
		{
			RemoveAllControls();
			SetBackgroundColors(ColorValue.FromArgb(unchecked((int)0xAA000000)));

			// Retrieve sizes
			int dialogWidth = Width;
			int dialogHeight = Height;
			int buttonWidth = 110;
			int buttonHeight = 40;

			// Calculate the spaces between buttons
			int numButtons = 3;
			int space = (dialogWidth - numButtons * buttonWidth) / (numButtons + 1);
			int xPos = space;
			int yPos = dialogHeight - 50;

			int id = 0;

			// The list runs from y 10 to yPos-10, just above the button row.
			profilesBox = AddListBox(id++, 10, 10, dialogWidth - 20, yPos - 20);

			ArrayList profiles = Profile.GetProfiles();

			string activeProfile = "";
			int selectedIndex = -1;
			if(Profile.CurrentProfile != null)
			{
				activeProfile = Profile.CurrentProfile.Name;
			}
			Profile profile;

			for(int i = 0;i < profiles.Count;i++)
			{
				profile = (Profile)profiles[i];
				profilesBox.AddItem(profile.Name, profile);
				// Names are compared without regard to case; if several profiles match, the last
				// one is selected.
				if(profile.Name.ToLower().Equals(activeProfile.ToLower()))
				{
					selectedIndex = i;
				}
			}

			// -1 means no profile matched, so nothing is preselected.
			if(selectedIndex > -1)
			{
				profilesBox.SelectItem(selectedIndex);
			}

			Button select = AddButton(id++, "Activate", xPos, yPos, buttonWidth, buttonHeight, System.Windows.Forms.Keys.S, true);
			select.Click += new EventHandler(selectButton_Click);
			xPos += buttonWidth + space;



			Button create = AddButton(id++, "Create new", xPos, yPos, buttonWidth, buttonHeight, System.Windows.Forms.Keys.N, false);
			create.Click += new EventHandler(createButton_Click);
			xPos += buttonWidth + space;


			AddButton(id++, "Delete", xPos, yPos, buttonWidth, buttonHeight, System.Windows.Forms.Keys.P, false);
		}

		private Profile GetSelectedProfile()
		{
			return (Profile)profilesBox.GetSelectedItem().ItemData;
		}

		private void selectButton_Click(object sender, EventArgs e)
		{
			// If reading the selection throws, the exception is swallowed, the current profile
			// stays as it was and the sub-dialog remains open, because the close line is skipped.
			try
			{
				Profile.CurrentProfile = GetSelectedProfile();
				mainMenu.subDialogShowing = MainMenuSubDialog.None;
			}
			catch(Exception ex)
			{
				// Empty
			}
		}

		private void createButton_Click(object sender, EventArgs e)
		{
			// Replaces this sub-dialog with the profile creation one in the main menu.
			mainMenu.subDialogShowing = MainMenuSubDialog.CreateProfile;
		}
	}
}
