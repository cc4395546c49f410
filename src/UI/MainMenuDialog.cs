using System;

using Microsoft.Samples.DirectX.UtilityToolkit;
using Microsoft.DirectX.Direct3D;

using ShipHo.Common;
using ShipHo.Gameplay;

namespace ShipHo.UI
{
	/// <summary>
	/// Class <c>MainMenuDialog</c> implements the game's main menu user interface. From here, the player
	/// can start skirmish mode games, network games, and replays, as well as access options and
	/// help menus.
	/// </summary>
	public class MainMenuDialog : Dialog
	{
		/// <summary>
		/// Buttons are rebuilt by every Reset call, so these fields always refer to the controls of
		/// the latest layout.
		/// </summary>
		private Button skirmishButton, networkButton, profileButton, optionsButton, exitButton;

		/// <summary>
		/// Field <c>exit</c> informs whether the application should close.
		/// </summary>
		private bool exit = false;

		/// <summary>
		/// Field <c>subDialogShowing</c> keeps track of which sub-dialog is currently open.
		/// </summary>
		internal MainMenuSubDialog subDialogShowing = MainMenuSubDialog.None;

		/// <summary>
		/// Constructor <c>MainMenuDialog</c> initializes a new instance of the <c>MainMenuDialog</c> class.
		/// </summary>
		/// <param name="framework">The framework this object belongs to.</param>
		public MainMenuDialog(Framework framework) : base(framework) { /* empty */ }

		/// <summary>
		/// Becomes true only after the player answers Yes to the quit prompt; this dialog never
		/// closes the application itself.
		/// </summary>
		public bool ShouldExitApplication
		{
			get
			{
				return exit;
			}
			set
			{
				exit = value;
			}
		}

		/// <summary>
		/// Only one sub-dialog can be open at a time; each menu button toggles its own value
		/// between that sub-dialog and None.
		/// </summary>
		public MainMenuSubDialog SubDialogShowing
		{
			get
			{
				return subDialogShowing;
			}
			set
			{
				subDialogShowing = value;
			}
		}

		/// <summary>
		/// Method <c>OnRender</c> renders all controls on this dialog.
		/// </summary>
		/// <param name="elapsedTime">The time in seconds since the last rendering.</param>
		public override void OnRender(float elapsedTime)
		{
			// Recomputed every frame so both buttons follow profile changes made in other dialogs;
			// both need an active profile.
			networkButton.IsEnabled = Profile.CurrentProfile != null;
			skirmishButton.IsEnabled = Profile.CurrentProfile != null;

			base.OnRender (elapsedTime);
		}

		/// <summary>
		/// Method <c>Reset</c> resets this dialog.
		/// </summary>
		public void Reset()
		{
			SetBackgroundColors(ColorValue.FromArgb(unchecked((int)0xAA000000)));

			// Retrieve sizes
			int dialogWidth = Width;
			int dialogHeight = Height;
			int buttonWidth = 110;
			int buttonHeight = 40;

			// Calculate the spaces between buttons
			int numButtons = 5;
			// Equal gaps before, between and after the five buttons, e.g. width 700 gives (700 -
			// 550) / 6 = 25 pixels; below 550 the gap is negative and buttons overlap.
			int space = (dialogWidth - numButtons * buttonWidth) / (numButtons + 1);
			int xPos = space;
			int yPos = 5;

			int id = 0;

			// Clears the previous layout so repeated Reset calls do not stack duplicate buttons;
			// ids start again at 0.
			RemoveAllControls();

			skirmishButton = AddButton(id++, "Skirmish game", xPos, yPos, buttonWidth, buttonHeight, System.Windows.Forms.Keys.None, true);
			skirmishButton.Click += new EventHandler(skirmishButton_Click);
			xPos += buttonWidth + space;

			networkButton = AddButton(id++, "Network game", xPos, yPos, buttonWidth, buttonHeight, System.Windows.Forms.Keys.None, false);
			networkButton.Click += new EventHandler(networkButton_Click);
			xPos += buttonWidth + space;

			profileButton = AddButton(id++, "Change profile", xPos, yPos, buttonWidth, buttonHeight, System.Windows.Forms.Keys.None, false);
			profileButton.Click += new EventHandler(profileButton_Click);
			xPos += buttonWidth + space;

			optionsButton = AddButton(id++, "Options", xPos, yPos, buttonWidth, buttonHeight, System.Windows.Forms.Keys.None, false);
			optionsButton.Click += new EventHandler(optionsButton_Click);
			xPos += buttonWidth + space;

			exitButton = AddButton(id++, "Quit game", xPos, yPos, buttonWidth, buttonHeight, System.Windows.Forms.Keys.None, false);
			exitButton.Click += new EventHandler(exitButton_Click);
		}

		private void exitButton_Click(object sender, EventArgs e)
		{
			// Show returns at once; the exit flag is set later by ExitGame when the player
			// answers.
			MessageBox.Show(MessageBoxType.YesNo, "Are you sure you wish to quit?", new MessageBoxCallback(ExitGame));
		}

		private void ExitGame(MessageBoxResult res)
		{
			if(res == MessageBoxResult.Yes)
			{
				exit = true;
			}
		}

		private void networkButton_Click(object sender, EventArgs e)
		{
			if(subDialogShowing == MainMenuSubDialog.Network)
			{
				subDialogShowing = MainMenuSubDialog.None;
			}
			else
			{
				subDialogShowing = MainMenuSubDialog.Network;
			}
		}

		private void skirmishButton_Click(object sender, EventArgs e)
		{
			MessageBox.Show(MessageBoxType.OK, "The skismish game mode is not yet available");
		}

		private void profileButton_Click(object sender, EventArgs e)
		{
			if(Game.GamePlaying)
			{
				MessageBox.Show(MessageBoxType.YesNo, "Changing your profile will end your current game.\n\nAre you sure you wish to continue?", new MessageBoxCallback(ShowProfilesDialog));
			}
			else
			{
				// No game would be lost, so the prompt is skipped and treated as a Yes.
				ShowProfilesDialog(MessageBoxResult.Yes);
			}
		}

		/// <summary>
		/// Also used as the message box callback; any answer but Yes changes nothing, and a running
		/// game is ended before the list is toggled.
		/// </summary>
		public void ShowProfilesDialog(MessageBoxResult res)
		{
			if(res == MessageBoxResult.Yes)
			{
				if(Game.GamePlaying)
				{
					Game.CurrentGame.End();
				}

				if(subDialogShowing == MainMenuSubDialog.ProfilesList)
				{
					subDialogShowing = MainMenuSubDialog.None;
				}
				else
				{
					subDialogShowing = MainMenuSubDialog.ProfilesList;
				}
			}
		}

		private void optionsButton_Click(object sender, EventArgs e)
		{
			if(subDialogShowing == MainMenuSubDialog.Options)
			{
				subDialogShowing = MainMenuSubDialog.None;
			}
			else
			{
				subDialogShowing = MainMenuSubDialog.Options;
			}
		}
	}
}
