/*
 * Drives the title menu of a harnessed game with synthetic clicks and typed characters, then
 * checks profiles, configuration and message boxes. Each test gets its own harness already at the
 * title scene and a fresh test profile name, and Dispose shuts that harness down. Every click
 * point comes from the layout arithmetic in GameHarness plus offsets inside the 400x250
 * sub-dialog, so moving a control in the dialogs means changing these coordinates. Message text is
 * read from the message box's private field.
 */
using System;
using System.IO;
using ShipHo.Common;
using ShipHo.Gameplay;
using ShipHo.UI;
using ShipHo.Util;
using Xunit;

namespace ShipHo.Tests
{
    public class MenuTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test starts from its own freshly loaded
        /// title scene.
        /// </summary>
        private readonly GameHarness h = new GameHarness().Started();
        /// <summary>
        /// The test- prefix makes the profile file go when the test domain unloads.
        /// </summary>
        private readonly string name = GameHarness.NewProfileName();

        public void Dispose()
        {
            h.Dispose();
        }

        private string MessageText
        {
            get { return GameHarness.Field<string>(h.Get<UI.MessageBox>("messageBox"), "text"); }
        }

        /// <summary>Change profile, Create new, the name typed in, the ship type picked, Create profile.</summary>
        private void CreateProfile(string playerName, bool robotSub)
        {
            // Menu button 2 opens the profile list; the middle of its three buttons is Create new.
            h.ClickMenu(2);
            h.ClickDialogButton(1, 3);
            Assert.Equal(MainMenuSubDialog.CreateProfile, h.SubDialog);
            // Focuses the name box; 40 backspaces clear any text it holds before the name is
            // typed.
            h.ClickInDialog(300, 35);
            h.Type(new string('\b', 40) + playerName);
            // This point picks the RobotSub ship type; otherwise the dialog's selected type stays.
            if (robotSub)
                h.ClickInDialog(300, 85);
            // Button 0 of the two is Create profile.
            h.ClickDialogButton(0, 2);
        }

        // The new profile is written, becomes current and its ship sails into the title scene.
        [Fact]
        public void CreateProfileWritesItAndSailsItsShipIn()
        {
            CreateProfile(name, true);

            Assert.True(File.Exists(GameHarness.ProfileFile(name)));
            Assert.Equal(name, Profile.CurrentProfile.Name);
            Assert.Equal(ShipType.RobotSub, Profile.CurrentProfile.ShipType);
            Assert.Equal(MainMenuSubDialog.None, h.SubDialog);
            Ship ship = h.Get<Scene>("scene").LocalPlayerShip;
            Assert.IsType<RobotSub>(ship);
            // One second of frames lets the new ship sail in; having passed X = -550 counts as
            // arrived.
            h.Run(1);
            Assert.Contains(ship, h.Get<Scene>("scene").Entities.ToArray());
            Assert.True(ship.Position.X > -550);
        }

        // An empty name, a forbidden character and an existing name are each refused with their
        // message; Cancel goes back to the list.
        [Fact]
        public void CreateProfileRefusesBadNames()
        {
            // A single space is refused with the same message as an empty name.
            CreateProfile(" ", false);
            Assert.Equal("Please enter a long player name", MessageText);
            h.AnswerOK();
            Assert.False(h.MessageBoxShows);

            // Two backspaces clear the two characters left from before, so the box holds "a" and
            // one forbidden character: " " becomes "a\", then "a/", and so on.
            foreach (char c in "\\/:*?\"<>|")
            {
                h.Type("\b\ba" + c);
                h.ClickDialogButton(0, 2);
                Assert.StartsWith("A player name may not contain", MessageText);
                h.AnswerOK();
            }

            // The profile is created behind the dialog's back; Cancel returns to the list and
            // Create new reopens the form, still holding "a|".
            Profile.Create(name, ShipType.PirateShip);
            h.ClickDialogButton(1, 2);
            Assert.Equal(MainMenuSubDialog.ProfilesList, h.SubDialog);
            h.ClickDialogButton(1, 3);
            h.Type("\b\b" + name);
            h.ClickDialogButton(0, 2);
            Assert.Equal("A profile with that name already exists", MessageText);
            // No profile may be current yet, so a null current profile counts as not being the
            // refused name.
            Assert.NotEqual(name, Profile.CurrentProfile == null ? null : Profile.CurrentProfile.Name);
        }

        // Activating a listed profile makes it current and stored as active; the previous ship
        // sinks and the new one sails in.
        [Fact]
        public void ActivateProfileFromTheList()
        {
            // Two profiles are created, and the second becomes current, so activating the first is
            // a real switch.
            CreateProfile(name + "B", true);
            CreateProfile(name, false);
            Ship previous = h.Get<Scene>("scene").LocalPlayerShip;
            h.Run(0.5);

            h.ClickMenu(2);
            // List rows are 18 px apart from y = 22, in the order of Profile.GetProfiles; index 2
            // is clicked at y = 58.
            int index = Profile.GetProfiles().FindIndex(name + "B");
            h.ClickInDialog(200, 22 + 18 * index);
            // Button 0 of the three is the activate button.
            h.ClickDialogButton(0, 3);

            Assert.Equal(name + "B", Profile.CurrentProfile.Name);
            Assert.Equal(name + "B", Configuration.Current.GetString("ShipHo.Gameplay.Profile.ActiveProfileName", null));
            Assert.True(previous.Sinking);
            Assert.IsType<RobotSub>(h.Get<Scene>("scene").LocalPlayerShip);
            Assert.Equal(MainMenuSubDialog.None, h.SubDialog);
        }

        private T OptionsControl<T>(string field)
        {
            return GameHarness.Field<T>(h.Get<OptionsDialog>("optionsDialog"), field);
        }

        // OK stores the video page and notes the display mode change; Cancel keeps the old values.
        [Fact]
        public void OptionsStoreTheVideoPageOnOK()
        {
            // Values read before the clicks, since each click below flips one of them.
            Microsoft.Samples.DirectX.UtilityToolkit.Checkbox windowed = OptionsControl<Microsoft.Samples.DirectX.UtilityToolkit.Checkbox>("videoWindowed");
            bool reflection = OptionsControl<Microsoft.Samples.DirectX.UtilityToolkit.Checkbox>("videoRenderReflection").IsChecked;
            bool wasWindowed = windowed.IsChecked;
            string resolution = (string)OptionsControl<Microsoft.Samples.DirectX.UtilityToolkit.ComboBox>("videoResolution").GetSelectedData();

            h.ClickMenu(3);
            h.ClickInDialog(35, 87);
            h.ClickInDialog(35, 115);
            h.ClickInDialog(35, 149);
            h.ClickDialogButton(0, 2);

            // The default is the old value, so a missing key fails as surely as an unchanged one.
            Assert.Equal(!reflection, Configuration.Current.GetBool("ShipHo.Common.WaterPlane.RenderReflection", reflection));
            Assert.Equal(!wasWindowed, Configuration.Current.GetBool("ShipHo.Display.Windowed", wasWindowed));
            Assert.NotEqual(resolution, Configuration.Current.GetString("ShipHo.Display.Resolution", resolution));
            Assert.StartsWith("Changes to the display mode", MessageText);
            h.AnswerOK();

            // Windowed is flipped again but Cancel is pressed, so the stored value must stay as OK
            // left it.
            h.ClickMenu(3);
            h.ClickInDialog(35, 115);
            h.ClickDialogButton(1, 2);
            Assert.Equal(!wasWindowed, Configuration.Current.GetBool("ShipHo.Display.Windowed", wasWindowed));
            Assert.Equal(MainMenuSubDialog.None, h.SubDialog);
        }

        // A page button asks whether to save a changed page before switching; an unchanged page
        // switches at once.
        [Fact]
        public void OptionsPageButtonsAskToSaveChanges()
        {
            // Four 100 px page buttons fill the 400 px dialog, so space is 0 and button n is
            // centred at 50 + 100n.
            int space = (400 - 4 * 100) / 5;

            h.ClickMenu(3);
            h.ClickInDialog(35, 115);
            bool windowed = OptionsControl<Microsoft.Samples.DirectX.UtilityToolkit.Checkbox>("videoWindowed").IsChecked;
            // The second page button, at x = 150, is clicked while the current page has a change.
            h.ClickInDialog(space + 100 + space + 50, 22);
            Assert.Equal("Do you wish to save the changes made on this page?", MessageText);
            h.Answer(true);
            // The default is the opposite value, so this passes only if Yes stored the checkbox.
            Assert.Equal(windowed, Configuration.Current.GetBool("ShipHo.Display.Windowed", !windowed));
            Assert.StartsWith("Changes to the display mode", MessageText);
            h.AnswerOK();

            // Back to the first page with no change made, so no message should appear.
            h.ClickInDialog(space + 50, 22);
            Assert.False(h.MessageBoxShows);
            h.ClickInDialog(35, 115);
            h.ClickInDialog(space + 100 + space + 50, 22);
            // No switches pages without saving, so the stored value stays what Yes saved.
            h.Answer(false);
            Assert.Equal(windowed, Configuration.Current.GetBool("ShipHo.Display.Windowed", !windowed));
        }

        // The skirmish game is not yet available; OK closes the message.
        [Fact]
        public void SkirmishIsNotYetAvailable()
        {
            // Makes sure a profile is current, whatever state earlier tests left.
            if (Profile.CurrentProfile == null)
                CreateProfile(name, false);
            h.ClickMenu(0);
            Assert.Equal("The skismish game mode is not yet available", MessageText);
            h.AnswerOK();
            Assert.False(h.MessageBoxShows);
        }

        // While a message box shows, a click outside its buttons only plays the modal sound.
        [Fact]
        public void MessageBoxTakesEveryClick()
        {
            // Quit shows its message box; the Options click that follows must not open a
            // sub-dialog.
            h.ClickMenu(4);
            h.ClickMenu(3);
            Assert.True(h.MessageBoxShows);
            Assert.Equal(MainMenuSubDialog.None, h.SubDialog);
            Assert.NotNull(SoundMixer.DefaultMixer.GetSound("ShipHo.Main.Modal"));
            // No closes the box and keeps the game running.
            h.Answer(false);
        }
    }

    internal static class ProfileListExtensions
    {
        /// <summary>
        /// Finds a profile by name in an untyped list; -1 when none matches, and each element is
        /// cast to Profile.
        /// </summary>
        public static int FindIndex(this System.Collections.ArrayList profiles, string name)
        {
            for (int i = 0; i < profiles.Count; i++)
                if (((Profile)profiles[i]).Name == name)
                    return i;
            return -1;
        }
    }
}
