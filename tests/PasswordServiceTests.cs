/*
 * Tests PasswordService directly against the local sync server, without any device or UI. Each
 * test gets a fresh class instance, so it gets its own data folder and service. Assertions cover
 * how saved sites are sorted, filtered, soft-deleted and matched regardless of case. They also
 * cover how a group is created, joined with a code and left. Sync between two services on separate
 * folders is checked, with the newest change winning, and so is the error reporting when the
 * server is unreachable.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CrossPlatformRuntime.DataStore;
using PasswordHopper.ClientShared;
using PasswordHopper.Core;
using Xunit;

namespace MySites.Tests
{
    public class PasswordServiceTests
    {
        /// <summary>
        /// The first call into TestApp also runs its static constructor, which starts the sync
        /// server at ServerUrl before any service here reaches it.
        /// </summary>
        private readonly string folder = TestApp.NewFolder();
        private readonly PasswordService service;

        public PasswordServiceTests()
        {
            service = new PasswordService(folder, TestApp.ServerUrl);
        }

        /// <summary>
        /// Keeps the service's order, so comparing against an array also checks the sort order.
        /// </summary>
        private static async Task<string[]> Domains(IPasswordService service, params Filter[] filters)
        {
            return (await service.ReadAllNonDeletedPasswords(filters)).Select(p => p.Domain).ToArray();
        }

        [Fact]
        public async Task SavedSites_ReadBackFilteredAndSortedIgnoringCase()
        {
            await service.SavePassword(new PasswordInfo { Domain = "Zeta.org", UserName = "z", Length = 8 }, new PasswordInfo { Domain = "alpha.com", Length = 20, SpecialCharacterRequirement = SpecialCharacterRequirement.Symbol });
            await service.SavePassword(new PasswordInfo { Domain = "beta.org" }, new PasswordInfo { Domain = "ALPHA.com" });

            Assert.Equal(new[] { "alpha.com", "beta.org", "zeta.org" }, await Domains(service));
            // "ORG" matches "beta.org" and "zeta.org" because the filter ignores case.
            Assert.Equal(new[] { "beta.org", "zeta.org" }, await Domains(service, Filter.ContainsIgnoreCase(PasswordInfoColumns.Domain, "ORG")));
            var alpha = await service.GetPasswordByDomain("Alpha.com");
            Assert.Equal(20, alpha.Length);
            Assert.Equal(SpecialCharacterRequirement.Symbol, alpha.SpecialCharacterRequirement);
            Assert.Equal(PasswordInfo.DefaultLength, (await service.GetPasswordByDomain("beta.org")).Length);
            // An unknown domain gives null rather than throwing.
            Assert.Null(await service.GetPasswordByDomain("nowhere.net"));
            // Saves made before any group exists leave a sync pending.
            Assert.True(service.SyncPending);
        }

        [Fact]
        public async Task SoftDelete_HidesTheSite_AndEachChangeRaisesDataChanged()
        {
            var changes = 0;
            // Counts DataChanged events to check they are raised once per call, not once per site.
            service.DataChanged += (s, e) => changes++;
            await service.SavePassword(new PasswordInfo { Domain = "a.com", Length = 9 }, new PasswordInfo { Domain = "b.com", Length = 9 });
            // Only the domain is given, in different case, and the delete still hides "a.com".
            await service.SoftDelete(new PasswordInfo { Domain = "A.com" });

            Assert.Equal(new[] { "b.com" }, await Domains(service));
            Assert.Null(await service.GetPasswordByDomain("a.com"));
            // One event for the two-site save and one for the delete.
            Assert.Equal(2, changes);

            // Saving a soft-deleted domain again brings it back with the new values.
            await service.SavePassword(new PasswordInfo { Domain = "a.com", Length = 10 });
            Assert.Equal(10, (await service.GetPasswordByDomain("a.com")).Length);
        }

        [Fact]
        public async Task Group_CreateGiveACodeJoinAndLeave()
        {
            var raised = new List<string>();
            service.Settings.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            await service.CreateClientIdAsync();
            Assert.True(service.Settings.HasCircleId);
            Assert.Contains("HasCircleId", raised);

            var code = await service.GetJoinCodeAsync();
            var other = TestApp.OtherDevice(code);
            Assert.Equal(service.Settings.CircleId, other.Settings.CircleId);
            // A code the server never issued fails with InvalidJoinCode, even on a device already
            // in the group.
            var ex = await Assert.ThrowsAsync<PasswordServiceException>(() => other.JoinCircleAsync("no such code"));
            Assert.Equal(ErrorCode.InvalidJoinCode, ex.ErrorCode);

            await other.LeaveCircle();
            Assert.False(other.Settings.HasCircleId);
            // Once the device has left, asking for a join code fails with NoGroup.
            ex = await Assert.ThrowsAsync<PasswordServiceException>(() => other.GetJoinCodeAsync());
            Assert.Equal(ErrorCode.NoGroup, ex.ErrorCode);
            // A new service on the same folder reads the same CircleId, so the group id is kept in
            // the folder and the other device leaving did not clear it here.
            Assert.Equal(service.Settings.CircleId, new PasswordService(folder, TestApp.ServerUrl).Settings.CircleId);
        }

        [Fact]
        public async Task Sync_CarriesSitesAndRemovalsBetweenDevices_TheNewestChangeWinning()
        {
            await service.SavePassword(new PasswordInfo { Domain = "shared.com", UserName = "first", Length = 8 });
            await service.CreateClientIdAsync();
            var other = TestApp.OtherDevice(await service.GetJoinCodeAsync());
            // Joining alone brings over the site saved before the group existed.
            Assert.Equal("first", (await other.GetPasswordByDomain("shared.com")).UserName);
            Assert.False(service.SyncPending);

            await other.SavePassword(new PasswordInfo { Domain = "shared.com", UserName = "older", Length = 8 });
            // Saved after the other device's change, so "newer" is the latest edit and must win.
            await service.SavePassword(new PasswordInfo { Domain = "shared.com", UserName = "newer", Length = 8 }, new PasswordInfo { Domain = "gone.com", Length = 8 });
            var completed = new List<bool>();
            // Subscribed after the saves, so only the explicit Sync below is counted; exactly one
            // true result is expected.
            service.SyncCompleted += (s, e) => completed.Add(e.Succeeded);
            await service.Sync();
            await other.Sync();
            Assert.Equal(new[] { true }, completed);
            Assert.Equal("newer", (await other.GetPasswordByDomain("shared.com")).UserName);

            await other.SoftDelete(new PasswordInfo { Domain = "gone.com" });
            // The removal travels to this device only after the other pushes it and this one
            // pulls.
            await other.Sync();
            await service.Sync();
            Assert.Equal(new[] { "shared.com" }, await Domains(service));
        }

        [Fact]
        public async Task AnUnreachableServer_FailsGroupCreation_AndSync()
        {
            // A new folder keeps this service's settings apart, and no sync server answers at this
            // address.
            var offline = new PasswordService(TestApp.NewFolder(), "http://127.0.0.1:9/");
            var ex = await Assert.ThrowsAsync<PasswordServiceException>(() => offline.CreateClientIdAsync());
            Assert.Equal(ErrorCode.ServerUnreachable, ex.ErrorCode);

            // Setting CircleId directly makes Sync try the server at all.
            offline.Settings.CircleId = "some group";
            // Starts true so the assertion proves the handler ran; the failure arrives as an event
            // and not as an exception from Sync.
            var succeeded = true;
            offline.SyncCompleted += (s, e) => succeeded = e.Succeeded;
            await offline.Sync();
            Assert.False(succeeded);
        }
    }
}
