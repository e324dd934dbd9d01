/*
 * Tests the shared view models the way the Android app runs them. TestApp.Setup runs the app's
 * MvvmCross setup, so the service is resolved from its container. Each property set, read and
 * command runs on the device's main thread through app.Ui. Work the view models finish later is
 * awaited by polling with WaitFor or Until, which give up after ten seconds. Dispose quits the
 * device's main thread, so each test ends its own device. Most tests start from one MainViewModel;
 * a few build their own view models over separate PasswordService instances, and one exercises
 * TimeoutHeap on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CrossPlatformRuntime;
using MySites.Droid;
using PasswordHopper.ClientShared;
using PasswordHopper.ClientShared.ViewModels;
using PasswordHopper.Core;
using Xunit;

namespace MySites.Tests
{
    /// <summary>
    /// The view models as the app's Setup joins them, on the device's main thread.
    /// </summary>
    public class ViewModelTests : IDisposable
    {
        /// <summary>
        /// Setup must run before the constructor body, because app.Service resolves through the
        /// container it fills.
        /// </summary>
        private readonly TestApp app = new TestApp().Setup();
        private readonly MainViewModel main;

        public ViewModelTests()
        {
            main = app.Ui(() => new MainViewModel(app.Service));
        }

        public void Dispose()
        {
            app.Dispose();
        }

        [Fact]
        public void SitePassword_HasTheChosenLength_HonoursEachRule_AndDependsOnTheDomain()
        {
            var passwords = main.Passwords;
            // Setting the rule and reading HashedPassword in one main-thread call makes the read
            // see that rule.
            Func<SpecialCharacterRequirement, string> password = rule => app.Ui(() =>
            {
                passwords.SpecialCharacterRequirement = rule;
                return passwords.HashedPassword;
            });
            app.Ui(() => { passwords.MasterPassword = "correct horse"; passwords.Domain = "example.com"; passwords.Length = 20; });

            var none = password(SpecialCharacterRequirement.None);
            Assert.Equal(20, none.Length);
            Assert.True(none.All(char.IsLetterOrDigit));
            // Rule One gives exactly one character that is neither letter nor digit; Symbol gives
            // at least one.
            Assert.Single(password(SpecialCharacterRequirement.One), c => !char.IsLetterOrDigit(c));
            Assert.Contains(password(SpecialCharacterRequirement.Symbol), c => !char.IsLetterOrDigit(c));
            // The same inputs give the same password again, so generation is deterministic.
            Assert.Equal(none, password(SpecialCharacterRequirement.None));

            app.Ui(() => passwords.Domain = "example.org");
            Assert.NotEqual(none, password(SpecialCharacterRequirement.None));
            app.Ui(() => passwords.MasterPassword = "");
            // With no master password the hashed password is empty.
            Assert.Equal("", password(SpecialCharacterRequirement.None));
        }

        [Fact]
        public void Save_StoresTheSite_Clear_EmptiesIt_AndToggleShowsAndHides()
        {
            var passwords = main.Passwords;
            app.Ui(() =>
            {
                passwords.MasterPassword = "m";
                passwords.Domain = "not a domain";
                passwords.Save();
                passwords.Domain = "Example.com";
                passwords.UserName = "bob";
                passwords.Length = 14;
                passwords.SpecialCharacterRequirement = SpecialCharacterRequirement.One;
                passwords.Save();
            });
            // Save finishes asynchronously, so the service is polled; the lookup uses lower case
            // although "Example.com" was typed.
            TestApp.Until(() => app.Service.GetPasswordByDomain("example.com").Result != null);
            var saved = app.Service.GetPasswordByDomain("example.com").Result;
            Assert.Equal(new object[] { "bob", 14, SpecialCharacterRequirement.One }, new object[] { saved.UserName, saved.Length, saved.SpecialCharacterRequirement });
            Assert.Single(app.Service.ReadAllNonDeletedPasswords(null).Result);

            app.Ui(() => passwords.Clear());
            // Clear resets the site fields to their defaults but keeps the master password, and
            // with no domain the hashed password is empty.
            Assert.Equal(new object[] { null, null, PasswordInfo.DefaultLength, SpecialCharacterRequirement.None, "m", "" },
                app.Ui(() => new object[] { passwords.Domain, passwords.UserName, passwords.Length, passwords.SpecialCharacterRequirement, passwords.MasterPassword, passwords.HashedPassword }));

            Assert.False(passwords.IsShowingPassword);
            app.Ui(() => passwords.ToggleShowHide());
            Assert.True(passwords.IsShowingPassword);
            app.Ui(() => passwords.ToggleShowHide());
            Assert.False(passwords.IsShowingPassword);
        }

        [Fact]
        public void Favorites_FollowChanges_FilterAfterADelay_AddPopularSites_SelectAndRemove()
        {
            var favorites = app.Ui(() => main.Favorites);
            Func<string[]> domains = () => app.Ui(() => favorites.Favorites.Select(f => f.Domain).ToArray());

            app.Ui(() => favorites.AddPopularSites());
            // The eight popular sites arrive asynchronously.
            app.WaitFor(() => favorites.Favorites.Count == 8);
            app.Ui(() => favorites.FilterText = "oo");
            // The filter is not applied yet right after FilterText is set; only after a delay do
            // the three "oo" matches remain, sorted.
            Assert.Equal(8, domains().Length);
            app.WaitFor(() => favorites.Favorites.Count == 3);
            Assert.Equal(new[] { "facebook.com", "google.com", "yahoo.com" }, domains());

            // Saved through the service directly; the favorites list still picks it up, inserts it
            // in sorted order at index 1 and applies the current filter to it.
            app.Service.SavePassword(new PasswordInfo { Domain = "goo.gl", UserName = "me", Length = 7 }).Wait();
            app.WaitFor(() => favorites.Favorites.Count == 4);
            Assert.Equal(new[] { "facebook.com", "goo.gl", "google.com", "yahoo.com" }, domains());

            // Index 1 is "goo.gl"; selecting it loads its user name and length into the passwords
            // view model.
            app.Ui(() => favorites.Favorites[1].SelectCommand.Execute(null));
            app.WaitFor(() => main.Passwords.Domain == "goo.gl");
            Assert.Equal(new object[] { "me", 7 }, app.Ui(() => new object[] { main.Passwords.UserName, main.Passwords.Length }));

            // Index 0 is "facebook.com".
            app.Ui(() => favorites.Favorites[0].RemoveCommand.Execute(null));
            app.WaitFor(() => favorites.Favorites.Count == 3);
            Assert.DoesNotContain("facebook.com", domains());
        }

        [Fact]
        public void Settings_CreateAndLeaveAGroup_Sync_AndNavigate()
        {
            var settings = app.Ui(() => main.Settings);
            var raised = new List<string>();
            // Records notifications, to check that the commands below raise CircleId, HasCircleId
            // and SyncPending changes.
            settings.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            app.Ui(() => settings.CreateGroupCommand.Execute(null));
            app.WaitFor(() => settings.HasCircleId);
            Assert.Equal(app.Service.Settings.CircleId, settings.CircleId);
            Assert.Contains("CircleId", raised);
            Assert.Contains("HasCircleId", raised);

            app.Service.SavePassword(new PasswordInfo { Domain = "a.com" }).Wait();
            // Saving a site with a group present makes SyncPending true; running SyncCommand
            // clears it again.
            app.WaitFor(() => settings.SyncPending);
            app.Ui(() => settings.SyncCommand.Execute(null));
            app.WaitFor(() => !settings.SyncPending);
            Assert.Contains("SyncPending", raised);

            app.Ui(() => settings.LeaveGroupCommand.Execute(null));
            app.WaitFor(() => !settings.HasCircleId);

            app.Ui(() => settings.NavigateToJoinGroupPageCommand.Execute(null));
            // Each navigation command opens its activity, seen as the device's top activity.
            app.WaitFor(() => app.Device.Top is JoinGroupActivity);
            app.Ui(() => settings.NavigateToAddDevicePageCommand.Execute(null));
            app.WaitFor(() => app.Device.Top is AddDeviceActivity);
        }

        [Fact]
        public void CreateGroup_ShowsTheErrorOfAnUnreachableServer()
        {
            // Only the view model runs over a service whose server cannot be reached; the device
            // still shows its toast.
            var settings = app.Ui(() => new SettingsViewModel(new PasswordService(TestApp.NewFolder(), "http://127.0.0.1:9/")));
            app.Ui(() => settings.CreateGroup());
            // The error is shown as a toast, which the device writes to Output with a "toast: "
            // prefix.
            app.WaitFor(() => app.Output.ToString().Contains("toast: " + ErrorStrings.Get(ErrorCode.ServerUnreachable)));
            Assert.False(settings.HasCircleId);
        }

        [Fact]
        public void Timer_KeepsIntervalsGoingUnreferenced_AndADisposedTimeoutNeverFires()
        {
            var heap = new TimeoutHeap();
            var ticks = 0;
            var fired = false;
            // Called inside a lambda so no local keeps the interval's handle; the forced
            // collections and finalizer pass below would end an interval that lives only while
            // referenced.
            new Action(() => heap.SetInterval(TimeSpan.FromMilliseconds(20), () => Interlocked.Increment(ref ticks)))();
            // Disposed at once; by five ticks of 20 ms about 100 ms have passed, well beyond its
            // 30 ms delay, so firing would show.
            heap.SetTimeout(TimeSpan.FromMilliseconds(30), () => fired = true).Dispose();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            // Interlocked keeps the count right if the callbacks run on another thread.
            TestApp.Until(() => ticks >= 5);
            Assert.False(fired);
        }

        [Fact]
        public void AddDevice_GivesACode_ThatJoinGroupJoinsWith()
        {
            // A group must exist before a join code can be issued.
            app.Service.CreateClientIdAsync().Wait();
            var addDevice = app.Ui(() => new AddDeviceViewModel(app.Service));
            app.Ui(() => addDevice.GetCode());
            app.WaitFor(() => addDevice.Code != null);

            var other = new PasswordService(TestApp.NewFolder(), TestApp.ServerUrl);
            var joinGroup = app.Ui(() => new JoinGroupViewModel(other));
            app.Ui(() => { joinGroup.Code = addDevice.Code; joinGroup.JoinCommand.Execute(null); });
            // Until, not WaitFor, because the second service's settings aren't read through the
            // device's main thread.
            TestApp.Until(() => other.Settings.HasCircleId);
            Assert.Equal(app.Service.Settings.CircleId, other.Settings.CircleId);
        }
    }
}
