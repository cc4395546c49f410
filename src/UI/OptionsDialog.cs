/*
 * Shows a paged options dialog. Reset clears the dialog and adds OK and Cancel, one button per
 * OptionsDialogPage value found through reflection, and the controls of the current page. Edits on
 * the video page set pageChanged. Switching pages asks whether to save first, and OK writes the
 * shown page into Configuration.Current. OK and Cancel both close the dialog by setting the main
 * menu's SubDialogShowing to None. Only the Video page has settings; the other pages show just
 * their name.
 */
using System;
using System.Reflection;

using Microsoft.Samples.DirectX.UtilityToolkit;
using Microsoft.DirectX.Direct3D;

using ShipHo.Common;
using ShipHo.Gameplay;
using ShipHo.Util;

namespace ShipHo.UI
{
	/// <summary>
	/// Class <c>OptionsDialog</c> implements the game's options dialog.
	/// </summary>
	public class OptionsDialog : Dialog
	{
		/// <summary>
		/// This persists across Reset, which rebuilds the controls for whichever page it names.
		/// </summary>
		private OptionsDialogPage currentPage = OptionsDialogPage.Video;
		/// <summary>
		/// Set by any change to a video control and cleared only by Reset, so it tells whether the
		/// shown page has unsaved edits.
		/// </summary>
		private bool pageChanged = false;
		/// <summary>
		/// Holds the target page while the save prompt is open, because ChangePage runs later as
		/// the message box callback.
		/// </summary>
		private OptionsDialogPage pageButtonClicked = OptionsDialogPage.Video;
		/// <summary>
		/// Closing works by setting this menu's SubDialogShowing to None.
		/// </summary>
		private MainMenuDialog mainMenu;

		private Checkbox videoRenderReflection, videoWindowed;
		private ComboBox videoResolution;

		public OptionsDialog(Framework framework, MainMenuDialog mainMenu) : base (framework)
		{
			this.mainMenu = mainMenu;
		}

		public void Reset()
		{
			pageChanged = false;
			SetBackgroundColors(ColorValue.FromArgb(unchecked((int)0xAA000000)));

			// Retrieve sizes
			int dialogWidth = Width;
			int dialogHeight = Height;
			int buttonWidth = 110;
			int buttonHeight = 40;

			// Calculate the spaces between buttons
			int numButtons = 2;
			// With two 110-wide buttons and Width 400, space is (400-220)/3 = 60, which puts OK at
			// 60 and Cancel at 230.
			int space = (dialogWidth - numButtons * buttonWidth) / (numButtons + 1);
			int xPos = space;
			int yPos = dialogHeight - 50;

			int id = 0;

			RemoveAllControls();

			Button ok = AddButton(id++, "OK", xPos, yPos, buttonWidth, buttonHeight, System.Windows.Forms.Keys.N, false);
			ok.Click += new EventHandler(okButton_Click);
			xPos += buttonWidth + space;

			Button cancel = AddButton(id++, "Cancel", xPos, yPos, buttonWidth, buttonHeight, System.Windows.Forms.Keys.N, false);
			cancel.Click += new EventHandler(cancelButton_Click);

			// These run after RemoveAllControls, so each Reset starts from an empty dialog.
			AddPageButtons();
			AddPage(currentPage);
		}

		private void AddPageButtons()
		{
			// GetFields on an enum returns its named members plus the special value__ instance
			// field, which IsSpecialName filters out; pages therefore has one more slot than there
			// are pages.
			FieldInfo[] fields = typeof(OptionsDialogPage).GetFields();
			OptionsDialogPage[] pages = new OptionsDialogPage[fields.Length];
			int numPages = 0;
			OptionsDialogPage page;
			foreach(FieldInfo field in fields)
			{
				if (!field.IsSpecialName)
				{
					// For a static field the object argument is ignored.
					page = (OptionsDialogPage)field.GetValue(0);
					pages[numPages] = page;
					numPages++;
				}
			}
		
			// Retrieve sizes
			int dialogWidth = Width;
			int dialogHeight = Height;
			int buttonWidth = 100;
			int buttonHeight = 25;

			// Calculate the spaces between buttons
			int numButtons = numPages;
			// With four pages, 100-wide buttons and Width 600, space is (600-400)/5 = 40, so the
			// buttons start at 40, 180, 320 and 460.
			int space = (dialogWidth - numButtons * buttonWidth) / (numButtons + 1);
			int xPos = space;
			int yPos = 10;

			Button b;

			for(int i = 0; i < numPages;i++)
			{
				// The page's enum value becomes the button ID.
				b = AddButton((int)pages[i], pages[i].ToString(), xPos, yPos, buttonWidth, buttonHeight);
				if(pages[i] == currentPage)
				{
					// The current page's button is disabled and gets no handler, so it cannot
					// reload its own page.
					b.IsEnabled = false;
				}
				else
				{
					b.Click += new EventHandler(pageButton_Click);
				}
				xPos += buttonWidth + space;
			}
		}

		private void AddPage(OptionsDialogPage page)
		{
			switch(page)
			{
				default:
				{
					break;
				}
				case OptionsDialogPage.Video:
				{
					AddVideoPage();
					break;
				}
				case OptionsDialogPage.Profile:
				{
					AddProfilePage();
					break;
				}
				case OptionsDialogPage.Updates:
				{
					AddUpdatesPage();
					break;
				}
				case OptionsDialogPage.Music:
				{
					AddMusicPage();
					break;
				}
			}
		}

		#region Pages
		private void AddVideoPage()
		{
			// Retrieve sizes
			int dialogWidth = Width;
			int dialogHeight = Height;

			// Determine position
			int x = 30;
			int y = 50;
			int i = 0;
			int w = dialogWidth - 60;
			int h = 18;
			// Each setting is read with its own fallback for a missing key. Because y grows by
			// h+10 before each control, the three controls sit at y 78, 106 and 134.
			bool renderReflection = Configuration.Current.GetBool("ShipHo.Common.WaterPlane.RenderReflection", true);
			videoRenderReflection = AddCheckBox(i++, "Render water reflection (disabling this yields higher framerates)", x, y += h + 10, w, h, renderReflection);
			// Any change marks the page as edited, which makes a page switch ask about saving.
			videoRenderReflection.Changed += new EventHandler(pageChange);

			bool windowed = Configuration.Current.GetBool("ShipHo.Display.Windowed", true);
			videoWindowed = AddCheckBox(i++, "Display Ship Ho! in a window", x, y += h + 10, w, h, windowed);
			videoWindowed.Changed += new EventHandler(pageChange);

			string resolution = Configuration.Current.GetString("ShipHo.Display.Resolution", "640x480");
			videoResolution = AddComboBox(i++, x, y += h + 10, w, 30);
			videoResolution.Changed += new EventHandler(pageChange);
			// Each item's data uses the same text as the stored resolution, so SetSelectedByData
			// can select the saved value.
			videoResolution.AddItem("Resolution: 640x480", "640x480");
			videoResolution.AddItem("Resolution: 800x600", "800x600");
			videoResolution.AddItem("Resolution: 1024x768", "1024x768");
			videoResolution.AddItem("Resolution: 1280x1024", "1280x1024");
			videoResolution.SetSelectedByData(resolution);  
		}

		private void AddMusicPage()
		{
			// The pages other than Video show only the page name as static text.
			AddStatic(200, currentPage.ToString(), 20, 60, 200, 20);
		}

		private void AddUpdatesPage()
		{
			AddStatic(200, currentPage.ToString(), 20, 60, 200, 20);
		}

		private void AddProfilePage()
		{
			AddStatic(200, currentPage.ToString(), 20, 60, 200, 20);
		}
		#endregion

		private void okButton_Click(object sender, EventArgs e)
		{
			// Only the page on screen is written.
			UpdateConfig(currentPage);
			CloseDialog();
		}

		private void UpdateConfig(OptionsDialogPage page)
		{
			switch(page)
			{
				default:
				{
					break;
				}
				case OptionsDialogPage.Video:
				{
					UpdateVideoConfig();
					break;
				}
				case OptionsDialogPage.Profile:
				{
					UpdateProfileConfig();
					break;
				}
				case OptionsDialogPage.Updates:
				{
					UpdateUpdatesConfig();
					break;
				}
				case OptionsDialogPage.Music:
				{
					UpdateMusicConfig();
					break;
				}
			}
		}

		private void UpdateVideoConfig()
		{
			// Checked again because the video controls exist only while the Video page is shown.
			if (currentPage == OptionsDialogPage.Video)
			{
				string resolution = (string)videoResolution.GetSelectedData();
				string oldResolution = Configuration.Current.GetString("ShipHo.Display.Resolution", "640x480");
				bool oldWindowed = Configuration.Current.GetBool("ShipHo.Display.Windowed", true);
				// This compares with the stored values before they are overwritten below; only a
				// change to resolution or windowed mode shows the restart notice, and the
				// reflection setting is just stored.
				if(!oldResolution.Equals(resolution) || oldWindowed != videoWindowed.IsChecked)
				{
					MessageBox.Show(MessageBoxType.OK, "Changes to the display mode will take\neffect next time you start Ship Ho!");
				}

				// These go into Configuration.Current in memory; writing them to disk is done by
				// Configuration.SaveCurrentConfiguration.
				Configuration.Current.SetValue("ShipHo.Common.WaterPlane.RenderReflection", videoRenderReflection.IsChecked);
				Configuration.Current.SetValue("ShipHo.Display.Windowed", videoWindowed.IsChecked);
				Configuration.Current.SetValue("ShipHo.Display.Resolution", resolution);
			}
		}

		private void UpdateProfileConfig()
		{

		}

		private void UpdateUpdatesConfig()
		{

		}

		private void UpdateMusicConfig()
		{

		}

		private void CloseDialog()
		{
			mainMenu.SubDialogShowing = MainMenuSubDialog.None;
		}

		/// <summary>
		/// Closes without calling UpdateConfig, so nothing from the controls is stored.
		/// </summary>
		private void cancelButton_Click(object sender, EventArgs e)
		{
			CloseDialog ();
		}

		private void pageButton_Click(object sender, EventArgs e)
		{
			Button b = (Button)sender;
			// Page buttons are created with their button IDs as their OptionsDialogPage index.
			pageButtonClicked = (OptionsDialogPage)b.ID;
			if(pageChanged)
			{
				MessageBox.Show(MessageBoxType.YesNo, "Do you wish to save the changes made on this page?", new MessageBoxCallback(ChangePage));
			}
			else
			{
				// Passing No switches pages without saving when nothing was edited.
				ChangePage(MessageBoxResult.No);
			}
		}

		private void ChangePage(MessageBoxResult res)
		{
			if(res == MessageBoxResult.Yes)
			{
				UpdateConfig(currentPage);
			}

			// Reset rebuilds the controls from configuration and clears pageChanged, so after a No
			// answer the edits on the old page are dropped.
			currentPage = pageButtonClicked;
			Reset();
		}

		private void pageChange (object sender, EventArgs e)
		{
			pageChanged = true;
		}

		private void advancedButton_Click(object sender, EventArgs e)
		{
			SampleFramework.ShowSettingsDialog(true);
		}
	}
}
