/*
 * Lets the player host, join or disconnect from a network game. Reset builds a games list, a
 * server name field and three buttons, and enables Host and Join or Disconnect depending on
 * Game.GamePlaying; CurrentGameChanged applies the same rule later. Host and Join ask for
 * confirmation through the shared MessageBox when a game is already running, and their callbacks
 * end that game before calling Game.HostNetworkGame or Game.JoinNetworkGame.
 */
using System;

using Microsoft.Samples.DirectX.UtilityToolkit;
using Microsoft.DirectX.Direct3D;

using ShipHo.Common;
using ShipHo.Gameplay;

namespace ShipHo.UI
{
	/// <summary>
	/// Class <c>NetworkGameDialog</c> lets the player host or join a network game, or leave
	/// the game currently running.
	/// </summary>
	public class NetworkGameDialog : Dialog
	{
		private Button hostButton, joinButton, disconnectButton;
		private ListBox gamesBox;
		private EditBox serverBox;

		/// <summary>
		/// Constructor <c>NetworkGameDialog</c> initializes a new instance of the <c>NetworkGameDialog</c> class.
		/// </summary>
		/// <param name="framework">The framework this object belongs to.</param>
		public NetworkGameDialog(Framework framework) : base(framework) { /* empty */ }

		/// <summary>
		/// Reset must have run first, because the button fields are null until it does.
		/// </summary>
		public void CurrentGameChanged(object sender, EventArgs args)
		{
			if(Game.GamePlaying)
			{
				hostButton.IsEnabled = false;
				joinButton.IsEnabled = false;
				disconnectButton.IsEnabled = true;
			}
			else
			{
				hostButton.IsEnabled = true;
				joinButton.IsEnabled = true;
				disconnectButton.IsEnabled = false;
			}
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
			int numButtons = 3;
			// With three 110-wide buttons and Width 500, space is (500-330)/4 = 42, which puts
			// Join at 42, Disconnect at 194 and Host at 346.
			int space = (dialogWidth - numButtons * buttonWidth) / (numButtons + 1);
			int xPos = space;
			int yPos = dialogHeight - 50;

			int id = 0;

			RemoveAllControls();

			// The list ends at yPos-45, leaving a band above the buttons for the server label and
			// edit box at yPos-40.
			gamesBox = AddListBox(id++, 10, 10, dialogWidth - 20, yPos - 55);

			AddStatic(id++, "Server name:", 10, yPos - 40, 110, 35);
			serverBox = AddEditBox(id++, "", 130, yPos - 40, 250, 35);

			joinButton = AddButton(id++, "Join game", xPos, yPos, buttonWidth, buttonHeight, System.Windows.Forms.Keys.N, false);
			joinButton.Click += new EventHandler(joinButton_Click);
			xPos += buttonWidth + space;

			disconnectButton = AddButton(id++, "Disconnect", xPos, yPos, buttonWidth, buttonHeight, System.Windows.Forms.Keys.N, false);
			disconnectButton.Click += new EventHandler(disconnectButton_Click);
			xPos += buttonWidth + space;

			hostButton = AddButton(id++, "Host game", xPos, yPos, buttonWidth, buttonHeight, System.Windows.Forms.Keys.S, true);
			hostButton.Click += new EventHandler(hostButton_Click);

			// While a game is running only Disconnect can be used; otherwise only Host and Join
			// can.
			if(Game.GamePlaying)
			{
				hostButton.IsEnabled = false;
				joinButton.IsEnabled = false;
				disconnectButton.IsEnabled = true;
			}
			else
			{
				hostButton.IsEnabled = true;
				joinButton.IsEnabled = true;
				disconnectButton.IsEnabled = false;
			}
		}
		private void hostButton_Click(object sender, EventArgs e)
		{
			// A running game is ended only after a Yes answer; with no game, HostGame is called
			// directly with Yes, so both paths go through the same routine.
			if(Game.GamePlaying)
			{
				MessageBox.Show(MessageBoxType.YesNo, "Another game is currently running.\nDo you wish to end it and continue?", new MessageBoxCallback(HostGame));
			}
			else
			{
				HostGame(MessageBoxResult.Yes);
			}
		}
		
		/// <summary>
		/// Does nothing when no game is playing, so callers need not check first.
		/// </summary>
		private void EndCurrentGame()
		{
			if(Game.GamePlaying)
			{
				Game.CurrentGame.End();
			}
		}

		private void HostGame(MessageBoxResult res)
		{
			if(res == MessageBoxResult.Yes)
			{
				EndCurrentGame();

				Game.HostNetworkGame();
			}
		}
		
		private void JoinGame(MessageBoxResult res)
		{
			if(res == MessageBoxResult.Yes)
			{
				EndCurrentGame();

				Game.JoinNetworkGame();
			}
		}

		private void joinButton_Click(object sender, EventArgs e)
		{
			// Same confirmation flow as hosting, routed through JoinGame.
			if(Game.GamePlaying)
			{
				MessageBox.Show(MessageBoxType.YesNo, "Another game is currently running.\nDo you wish to end it and continue?", new MessageBoxCallback(JoinGame));
			}
			else
			{
				JoinGame(MessageBoxResult.Yes);
			}
		}

		private void disconnectButton_Click(object sender, EventArgs e)
		{
			EndCurrentGame();
		}
	}
}
