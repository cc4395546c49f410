/*
 * Shows one shared modal message box with OK, OK/Cancel or Yes/No buttons and reports the answer
 * through an optional callback. Callers use the static Show, which fills the most recently
 * constructed instance with the text, type and callback, rebuilds its controls through Reset,
 * marks it visible and plays a sound. A button click hides the box and passes Yes or No to the
 * callback.
 */
using System;

using Microsoft.DirectX.Direct3D;
using Microsoft.Samples.DirectX.UtilityToolkit;

using ShipHo.Common;
using ShipHo.Util;

namespace ShipHo.UI
{
	/// <summary>
	/// Class <c>MessageBox</c> shows a message box to the user.
	/// </summary>
	public class MessageBox : Dialog
	{
		/// <summary>
		/// Each constructor call sets this, so Show targets the latest instance; until one is
		/// built, Show does nothing.
		/// </summary>
		private static MessageBox staticInstance;
		private bool visible = false;
		private string text = "";
		private StaticText textField;
		private MessageBoxType type;
		private MessageBoxCallback callback = null;
		private Button okButton;
		private Button cancelButton;
		private Button yesButton;
		private Button noButton;

		public static void Show(MessageBoxType type, string text)
		{
			Show(type, text, null);
		}
		public static void Show(MessageBoxType type, string text, MessageBoxCallback callback)
		{
			// There is only one box, so calling Show again before the first is answered replaces
			// its text, type and callback, and the first caller's callback never runs.
			if(staticInstance != null)
			{
				staticInstance.callback = callback;
				staticInstance.text = text;
				staticInstance.type = type;
				staticInstance.Reset();
				staticInstance.visible = true;
				SoundMixer.DefaultMixer.AddAmbientSound("ShipHo.Main.MessageBox", ResourceManager.DefaultManager.GetAudio("dialog-show.wav"), true, false);
			}
		}

		public bool Visible
		{
			get
			{
				return visible;
			}
		}

			public MessageBox(Framework framework) : base (framework)
		{
			staticInstance = this;
		}

		public void Reset()
		{
			RemoveAllControls();
			SetBackgroundColors(ColorValue.FromArgb(unchecked((int)0xAA000000)));

			int dialogWidth = Width;
			int dialogHeight = Height;
			textField = AddStatic(0, text, 5, 5, Width - 10, Height - 60);

			switch(type)
			{
				// Any other type shows only the text and adds no button.
				default:
				{
					break;
				}
				case MessageBoxType.OK:
				{
					// (Width-110)/2 centres a 110-wide button; with Width 400 it starts at x 145.
					okButton = AddButton(1, "OK", (Width-110) / 2, Height - 50, 110, 40, System.Windows.Forms.Keys.O, true);
					okButton.Click += new EventHandler(okButton_Click);
					break;
				}
				case MessageBoxType.OKCancel:
				{
					okButton = AddButton(1, "OK", (Width-110) / 2 - 60, Height - 50, 110, 40, System.Windows.Forms.Keys.O, true);
					okButton.Click += new EventHandler(okButton_Click);
					cancelButton = AddButton(1, "Cancel", (Width-110) / 2 + 60, Height - 50, 110, 40, System.Windows.Forms.Keys.O, true);
					cancelButton.Click += new EventHandler(cancelButton_Click);
					break;
				}
				case MessageBoxType.YesNo:
				{
					// The two buttons sit 60 either side of centre; with Width 400 the left spans
					// 85 to 195 and the right 205 to 315, leaving a 10-pixel gap.
					yesButton = AddButton(1, "Yes", (Width-110) / 2 - 60, Height - 50, 110, 40, System.Windows.Forms.Keys.O, true);
					yesButton.Click += new EventHandler(yesButton_Click);
					noButton = AddButton(1, "No", (Width-110) / 2 + 60, Height - 50, 110, 40, System.Windows.Forms.Keys.O, true);
					noButton.Click += new EventHandler(noButton_Click);
					break;
				}
			}
		}

		private void okButton_Click(object sender, EventArgs e)
		{
			// OK reports Yes and Cancel reports No, so callbacks only need to test these two
			// results.
			CloseDialog(MessageBoxResult.Yes);
		}

		private void cancelButton_Click(object sender, EventArgs e)
		{
			CloseDialog (MessageBoxResult.No);
		}

		private void yesButton_Click(object sender, EventArgs e)
		{
			CloseDialog (MessageBoxResult.Yes);
		}

		private void noButton_Click(object sender, EventArgs e)
		{
			CloseDialog (MessageBoxResult.No);
		}

		private void CloseDialog(MessageBoxResult res)
		{
			// This is cleared before the callback runs, so a callback that calls Show again leaves
			// the new box visible.
			visible = false;

			if(callback != null)
			{
				callback.Invoke(res);
			}
		}
	}
}
