/*
 * Drives the app's screens through the device console's commands, sent with app.Run (type, tap,
 * menu, show, home, back), and reads what they show through app.Ui, app.Shown, app.Text and the
 * printed app.Output. A result that arrives in the background is polled with WaitFor or
 * TestApp.Until rather than asserted at once. The group facts also act on a second device:
 * TestApp.OtherDevice joins one by a code, or a PasswordService is built on a new folder against
 * TestApp.ServerUrl. Each fact then checks that both sides agree on the group id or the sites.
 */
using System;
using System.Linq;
using Android.Support.V4.Widget;
using Cirrious.MvvmCross.Binding.Droid.Views;
using MySites.Droid;
using PasswordHopper.Core;
using Xunit;

namespace MySites.Tests
{
    /// <summary>
    /// The app's screens, driven with the device console's commands.
    /// </summary>
    public class ActivityTests : IDisposable
    {
        /// <summary>
        /// xunit makes a new instance for each fact, so each fact starts its own app, and Dispose
        /// ends it.
        /// </summary>
        private readonly TestApp app = new TestApp().Start();

        public void Dispose()
        {
            app.Dispose();
        }

        /// <summary>
        /// The title tells the drawer's state: "Show favorites" while it is closed and "Hide
        /// favorites" while it is open, as the facts below assert.
        /// </summary>
        private string Title
        {
            get { return app.Ui(() => app.Device.Top.ActionBar.Title); }
        }

        private bool DrawerOpen
        {
            get { return app.Ui(() => app.Device.Top.FindViewById<DrawerLayout>(Resource.Id.drawer_layout).IsOpen); }
        }

        /// <summary>
        /// Gives the domain text of each row of the favorites list, in the order of its children,
        /// each row being one inflated item template.
        /// </summary>
        private string[] Favorites()
        {
            return app.Ui(() => app.Device.Top.FindViewById<MvxListView>(Resource.Id.favoritesList).Children
                .Select(item => item.FindViewById<Android.Widget.TextView>(Resource.Id.domainText).Text).ToArray());
        }

        /// <summary>
        /// The menu line that the console's show prints.
        /// </summary>
        private string Menu()
        {
            app.Run("show");
            // Output holds every line printed so far, so Last picks the menu line of the show just
            // run and not an earlier one.
            return app.Output.ToString().Split('\n').Last(line => line.StartsWith("menu:"));
        }

        [Fact]
        public void Main_ComputesThePassword_AndItsMenuFollowsTheScreen()
        {
            Assert.Equal("Show favorites", Title);
            // With no master password or domain entered, the menu has no save action; once both
            // are typed it has it, and the password is shown masked.
            Assert.DoesNotContain("action_save", Menu());
            app.Run("type masterPasswordEdit secret", "type domainEdit example.com");
            Assert.True(app.Shown(Resource.Id.maskedPasswordText));
            Assert.False(app.Shown(Resource.Id.passwordText));
            Assert.Contains("action_copy_password \"Copy password\", action_open_site \"Go to example.com\", action_save", Menu());
            Assert.DoesNotContain("action_copy_user_name", Menu());

            // Setting the length bar to 4 shows a length of 10 and gives a 10-character password,
            // which is kept to check the copied text below.
            app.Run("menu action_toggle_show_password", "type lengthBar 4");
            Assert.True(app.Shown(Resource.Id.passwordText));
            Assert.Contains("\"Mask passwords\"", Menu());
            Assert.Equal("10", app.Text(Resource.Id.lengthText));
            var password = app.Text(Resource.Id.passwordText);
            Assert.Equal(10, password.Length);

            // One tap from the start labels the button "One"; two more taps bring it to "None".
            app.Run("tap toggleSpecialCharacterRequirementButton");
            Assert.Equal("One", app.Text(Resource.Id.toggleSpecialCharacterRequirementButton));
            app.Run("tap toggleSpecialCharacterRequirementButton", "tap toggleSpecialCharacterRequirementButton");
            Assert.Equal("None", app.Text(Resource.Id.toggleSpecialCharacterRequirementButton));

            app.Run("type userNameEdit bob", "menu action_copy_password", "menu action_copy_user_name", "menu action_open_site", "menu action_save");
            // Replace drops carriage returns so the \n-joined expectation matches. Saving
            // completes in the background, so Until polls the service for the saved domain.
            Assert.Contains("clipboard: password: " + password + "\nclipboard: user name: bob\nintent: android.intent.action.VIEW http://example.com", app.Output.ToString().Replace("\r", ""));
            TestApp.Until(() => app.Service.GetPasswordByDomain("example.com").Result != null);

            app.Run("menu action_clear");
            // Clearing empties the domain. A domain that is not valid shows its error text and
            // takes the save action off the menu.
            Assert.Equal("", app.Text(Resource.Id.domainEdit));
            app.Run("type domainEdit not a domain");
            Assert.True(app.Shown(Resource.Id.domainInvalidText));
            Assert.DoesNotContain("action_save", Menu());

            app.Run("menu action_settings");
            Assert.IsType<SettingsActivity>(app.Device.Top);
        }

        [Fact]
        public void Drawer_OffersPopularSites_Filters_SelectsAndRemoves()
        {
            app.Run("home");
            Assert.True(DrawerOpen);
            Assert.Equal("Hide favorites", Title);
            Assert.False(app.Shown(Resource.Id.clearFilterText));
            // Adding the popular sites fills the list with eight rows. The add text then hides,
            // and show prints each favicon's address.
            app.Run("tap addDefaultSitesText");
            app.WaitFor(() => Favorites().Length == 8);
            Assert.False(app.Shown(Resource.Id.addDefaultSitesText));
            app.Run("show");
            Assert.Contains("faviconImage: http://api.sites.example/favicon?foreground=light&domain=amazon.com", app.Output.ToString());

            app.Run("type filterEdit zzz");
            // A filter that matches nothing shows the clear text, yet the add-sites text stays
            // hidden.
            app.WaitFor(() => app.Shown(Resource.Id.clearFilterText));
            Assert.False(app.Shown(Resource.Id.addDefaultSitesText));
            app.Run("tap clearFilterText", "type filterEdit goo");
            app.WaitFor(() => Favorites().SequenceEqual(new[] { "google.com" }));

            // Selecting a row puts its domain in the main screen, closes the drawer and empties
            // the filter.
            app.Run("tap domainText");
            app.WaitFor(() => app.Text(Resource.Id.domainEdit) == "google.com");
            Assert.False(DrawerOpen);
            Assert.Equal("Show favorites", Title);
            Assert.Equal("", app.Text(Resource.Id.filterEdit));

            app.Run("menu action_open_favorites");
            app.WaitFor(() => Favorites().Length == 8);
            // The "#1" suffix picks one of the rows' like-named remove buttons; here that removes
            // amazon.com and leaves seven rows.
            app.Run("tap removeButton#1");
            app.WaitFor(() => Favorites().Length == 7);
            Assert.DoesNotContain("amazon.com", Favorites());
            app.Run("back");
            Assert.False(DrawerOpen);
            // The first Main is kept so that later it can be shown to be untouched by the
            // relaunched app.
            var old = Assert.IsType<Main>(app.Device.Top);

            // A selection on the relaunched app leaves the closed one's screen as it was.
            app.Run("home", "type filterEdit o", "back", "back");
            // The two backs close the drawer and leave the app, with the filter still "o"; Start
            // then relaunches it. The seven favorites remain, and the first row now selects
            // facebook.com.
            app.Start().Run("home");
            app.WaitFor(() => Favorites().Length == 7);
            app.Run("tap domainText");
            app.WaitFor(() => app.Text(Resource.Id.domainEdit) == "facebook.com");
            Assert.Equal("o", app.Ui(() => old.ViewModel.Favorites.FilterText));
            Assert.Equal("google.com", app.Ui(() => old.ViewModel.Passwords.Domain));
        }

        private class MainWithoutMenu : Main
        {
            /// <summary>
            /// Calls OnCreate directly, so a Main exists with no options menu made yet.
            /// </summary>
            public void Create()
            {
                OnCreate(null);
            }
        }

        [Fact]
        public void Main_FollowsAPasswordChange_BeforeItsMenuIsMade()
        {
            // The fact passes if toggling show and hide raises nothing while no menu exists.
            app.Ui(() =>
            {
                var main = new MainWithoutMenu();
                main.Create();
                main.ViewModel.Passwords.ToggleShowHide();
            });
        }

        [Fact]
        public void Settings_CreatesAndLeavesAGroup_Syncs_AndOpensTheGroupScreens()
        {
            app.Run("menu action_settings", "tap createGroupButton");
            app.WaitFor(() => app.Shown(Resource.Id.leaveGroupButton));
            // The screen's group id must equal the one the settings store once the group is
            // created.
            Assert.Equal(app.Service.Settings.CircleId, app.Text(Resource.Id.circleIdText));

            // A password saved straight on the service shows the pending-sync text until the sync
            // button has run.
            app.Service.SavePassword(new PasswordInfo { Domain = "a.com" }).Wait();
            app.WaitFor(() => app.Shown(Resource.Id.syncPendingText));
            app.Run("tap syncButton");
            app.WaitFor(() => !app.Shown(Resource.Id.syncPendingText));

            app.Run("tap addDeviceButton");
            Assert.IsType<AddDeviceActivity>(app.Device.Top);
            // Leaving the group brings back the create button and clears the stored group id.
            app.Run("back", "tap leaveGroupButton");
            app.WaitFor(() => app.Shown(Resource.Id.createGroupButton));
            Assert.False(app.Service.Settings.HasCircleId);
            app.Run("tap joinGroupButton");
            Assert.IsType<JoinGroupActivity>(app.Device.Top);
        }

        [Fact]
        public void AddDevice_ShowsACodeOnOpenAndOnItsButton_AndDoneCloses()
        {
            // A client id is made before the screen opens. The code shown has six characters, and
            // its button replaces it with a different one.
            app.Service.CreateClientIdAsync().Wait();
            app.Run("menu action_settings", "tap addDeviceButton");
            app.WaitFor(() => app.Text(Resource.Id.codeText).Length == 6);
            var first = app.Text(Resource.Id.codeText);
            app.Run("tap createCodeButton");
            app.WaitFor(() => app.Text(Resource.Id.codeText) != first);
            // A device joining with the new code must end in this app's group.
            Assert.Equal(app.Service.Settings.CircleId, TestApp.OtherDevice(app.Text(Resource.Id.codeText)).Settings.CircleId);

            app.Run("tap doneButton");
            Assert.IsType<SettingsActivity>(app.Device.Top);
        }

        [Fact]
        public void JoinGroup_JoinsWithAnotherDevicesCode_AndCloses()
        {
            var other = new PasswordHopper.ClientShared.PasswordService(TestApp.NewFolder(), TestApp.ServerUrl);
            other.CreateClientIdAsync().Wait();
            app.Run("menu action_settings", "tap joinGroupButton");
            // The reference is weak so the GC can reclaim the join screen once it is left; if it
            // stays alive, something still holds it.
            var left = app.Ui(() => new WeakReference(app.Device.Top));
            app.Run("back");
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.False(left.IsAlive, "The settings keep a join screen that was left.");

            app.Run("tap joinGroupButton", "type codeEdit nothing", "tap joinButton");
            // An unknown code gives a toast and keeps the join screen. The other device's code
            // closes it and adopts that device's group.
            app.WaitFor(() => app.Output.ToString().Contains("toast: That code joins no group"));
            Assert.IsType<JoinGroupActivity>(app.Device.Top);

            app.Run("type codeEdit " + other.GetJoinCodeAsync().Result, "tap joinButton");
            app.WaitFor(() => app.Device.Top is SettingsActivity);
            Assert.Equal(other.Settings.CircleId, app.Service.Settings.CircleId);
        }

        [Fact]
        public void TwoDevices_SeeEachOthersSitesAfterSync()
        {
            app.Run("type masterPasswordEdit m", "type domainEdit mine.org", "menu action_save");
            TestApp.Until(() => app.Service.GetPasswordByDomain("mine.org").Result != null);
            app.Run("menu action_settings", "tap createGroupButton");
            app.WaitFor(() => app.Shown(Resource.Id.leaveGroupButton));
            var other = TestApp.OtherDevice(app.Service.GetJoinCodeAsync().Result);
            // mine.org, saved before the group existed, must be on the other device right after it
            // joins.
            Assert.NotNull(other.GetPasswordByDomain("mine.org").Result);

            other.SavePassword(new PasswordInfo { Domain = "theirs.org", Length = 8 }).Wait();
            other.Sync().Wait();
            app.Run("tap syncButton", "back", "home");
            // theirs.org reaches this app only after the other device syncs and this one syncs
            // too; the list then holds both domains.
            app.WaitFor(() => Favorites().SequenceEqual(new[] { "mine.org", "theirs.org" }));
        }
    }
}
