/*
 * Stores sites as rows of a SQLite store and keeps them in step with a group through HTTP posts to
 * the sync server. Every local change runs through Change under a one-slot semaphore, and Sync
 * holds the same semaphore, so no save can land between reading the pending rows and clearing
 * their flags. Changed rows carry SyncPending and a UTC LastModified; Sync sends them, takes the
 * server's sites where they are newer, and stores the server's version in the settings for the
 * next call. Group calls go through Post, which turns HTTP failures into PasswordServiceException
 * codes.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using CrossPlatformRuntime.DataStore;
using CrossPlatformRuntime.DataStore.Sqlite;
using PasswordHopper.Core;

namespace PasswordHopper.ClientShared
{
    /// <summary>
    /// Keeps the sites in a SQLite database in the data folder, and syncs them with the group
    /// through the sync server: the newest change of a domain wins, removals included.
    /// </summary>
    public class PasswordService : IPasswordService
    {
        private readonly BaseSQLiteDataService<PasswordInfo> store;
        private readonly PasswordServiceSettings settings;
        private readonly HttpClient server;
        /// <summary>
        /// Not reentrant: code run under it must call only methods that don't take it, such as
        /// GetPasswordByDomain and ReadAll.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private bool syncPending;

        public PasswordService(string dataFolder, string serverUrl)
        {
            Directory.CreateDirectory(dataFolder);
            store = new BaseSQLiteDataService<PasswordInfo>(Path.Combine(dataFolder, "passwords.db"));
            settings = new PasswordServiceSettings(Path.Combine(dataFolder, "settings.json"));
            server = new HttpClient { BaseAddress = new Uri(serverUrl), Timeout = TimeSpan.FromSeconds(15) };
            // Blocks the constructor until SyncPending reflects the rows already flagged in the
            // database.
            Task.Run(() => UpdateSyncPending()).Wait();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler DataChanged;
        public event EventHandler<SyncCompletedEventArgs> SyncCompleted;

        public IPasswordServiceSettings Settings
        {
            get { return settings; }
        }

        public bool SyncPending
        {
            get { return syncPending; }
        }

        /// <summary>
        /// An entry that carries only a domain is added only where that domain isn't stored yet.
        /// </summary>
        public async Task SavePassword(params PasswordInfo[] infos)
        {
            await Change(async () =>
            {
                // Entries with a blank domain are skipped; the others are changed in place, so the
                // caller's objects come back normalized and flagged.
                foreach (var info in infos.Where(i => !string.IsNullOrWhiteSpace(i.Domain)))
                {
                    info.Domain = Normalize(info.Domain);
                    // A soft-deleted row doesn't count as stored here, since GetPasswordByDomain
                    // filters deleted rows out.
                    if (info.Length == 0)
                    {
                        if (await GetPasswordByDomain(info.Domain) != null) continue;
                        info.Length = PasswordInfo.DefaultLength;
                    }
                    info.ID = 0;
                    info.IsDeleted = false;
                    // The fresh UTC time lets this change win over older copies on other devices
                    // at the next sync.
                    info.LastModified = DateTime.UtcNow;
                    info.SyncPending = true;
                    await store.SaveAsync(new[] { info }, SaveIdentificationMethod.LogicalKey);
                }
            });
        }

        public Task SoftDelete(PasswordInfo info)
        {
            // Every row with the domain is flagged deleted and restamped, so the removal travels
            // like any other change and beats older copies elsewhere; a domain with no row changes
            // nothing, though DataChanged is still raised.
            return Change(() => store.UpdateAsync(
                new[] { Filter.Equal(PasswordInfoColumns.Domain, Normalize(info.Domain)) },
                new[]
                {
                    new UpdateFieldValue(PasswordInfoColumns.IsDeleted, true),
                    new UpdateFieldValue(PasswordInfoColumns.LastModified, DateTime.UtcNow),
                    new UpdateFieldValue(PasswordInfoColumns.SyncPending, true)
                }));
        }

        public async Task<PasswordInfo> GetPasswordByDomain(string domain)
        {
            var found = await ReadAll(Filter.Equal(PasswordInfoColumns.Domain, Normalize(domain)), Filter.Equal(PasswordInfoColumns.IsDeleted, false));
            return found.FirstOrDefault();
        }

        public async Task<PasswordInfo[]> ReadAllNonDeletedPasswords(Filter[] filters)
        {
            // A null filter list counts as no filters; the non-deleted filter is always added.
            var found = await ReadAll((filters ?? new Filter[0]).Concat(new[] { Filter.Equal(PasswordInfoColumns.IsDeleted, false) }).ToArray());
            return found.OrderBy(p => p.Domain, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        public async Task CreateClientIdAsync()
        {
            var created = await Post<CircleReply>("circles", null, ErrorCode.ServerError);
            await EnterCircle(created.CircleId);
        }

        public async Task<string> GetJoinCodeAsync()
        {
            if (!settings.HasCircleId)
            {
                throw new PasswordServiceException(ErrorCode.NoGroup);
            }
            // A 404 means the server no longer knows the group, and it is reported as NoGroup.
            var reply = await Post<CodeReply>("circles/" + Uri.EscapeDataString(settings.CircleId) + "/codes", null, ErrorCode.NoGroup);
            return reply.Code;
        }

        public async Task JoinCircleAsync(string code)
        {
            // A null code is sent as empty; a code the server doesn't know gives a 404, which is
            // reported as InvalidJoinCode.
            var joined = await Post<CircleReply>("codes/" + Uri.EscapeDataString((code ?? string.Empty).Trim()) + "/join", null, ErrorCode.InvalidJoinCode);
            await EnterCircle(joined.CircleId);
        }

        public Task LeaveCircle()
        {
            // Only the settings change: stored sites stay, and Sync does nothing until a group is
            // set again.
            settings.SyncVersion = 0;
            settings.CircleId = null;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sends the pending changes and applies the group's changes since the last sync, where they
        /// are newer than this device's. Does nothing outside a group.
        /// </summary>
        public async Task Sync()
        {
            if (!settings.HasCircleId)
            {
                return;
            }

            var succeeded = false;
            var received = 0;
            await gate.WaitAsync();
            try
            {
                var pending = await ReadAll(Filter.Equal(PasswordInfoColumns.SyncPending, true));
                var request = new SyncMessage { Version = settings.SyncVersion, Sites = pending.Select(SiteRecord.From).ToArray() };
                var reply = await Post<SyncMessage>("circles/" + Uri.EscapeDataString(settings.CircleId) + "/sync", request, ErrorCode.NoGroup);
                foreach (var site in reply.Sites)
                {
                    // Deleted local rows are looked up too, so a local removal newer than the
                    // server's copy also wins.
                    var local = (await ReadAll(Filter.Equal(PasswordInfoColumns.Domain, Normalize(site.Domain)))).FirstOrDefault();
                    // Newest wins by ticks, and a tie keeps the local row: a local 100 against a
                    // server 100 leaves the row, while a server 101 replaces it.
                    if (local == null || local.LastModified.Ticks < site.LastModified)
                    {
                        await store.SaveAsync(new[] { site.ToPasswordInfo() }, SaveIdentificationMethod.LogicalKey);
                        received++;
                    }
                }
                // Every flagged row was sent above, and the held semaphore kept new changes out,
                // so clearing all flags marks exactly what went out.
                await store.UpdateAsync(new[] { Filter.Equal(PasswordInfoColumns.SyncPending, true) }, new[] { new UpdateFieldValue(PasswordInfoColumns.SyncPending, false) });
                // Stored only after the whole reply is applied; a failure before this point keeps
                // the old version, so the next sync asks again from it.
                settings.SyncVersion = reply.Version;
                succeeded = true;
            }
            catch (PasswordServiceException)
            {
            }
            finally
            {
                gate.Release();
            }

            // Runs after the semaphore is released; other exceptions leave Sync before this point,
            // so no SyncCompleted is raised for them.
            await UpdateSyncPending();
            if (received > 0) RaiseDataChanged();
            var handler = SyncCompleted;
            if (handler != null) handler(this, new SyncCompletedEventArgs(succeeded));
        }

        private async Task EnterCircle(string circleId)
        {
            // Every local site goes to the group at the first sync.
            await store.UpdateAsync(null, new[] { new UpdateFieldValue(PasswordInfoColumns.SyncPending, true) });
            // The version goes back to 0 for the new group, and the circle is set before Sync,
            // which returns early without one; Sync catches server failures itself, so a failed
            // first sync doesn't fail the join.
            settings.SyncVersion = 0;
            settings.CircleId = circleId;
            await Sync();
        }

        private async Task Change(Func<Task> change)
        {
            await gate.WaitAsync();
            try
            {
                await change();
            }
            finally
            {
                gate.Release();
            }
            // Runs after release, so handlers that call back into the service can take the
            // semaphore; DataChanged fires even when the change saved nothing.
            await UpdateSyncPending();
            RaiseDataChanged();
        }

        private async Task<PasswordInfo[]> ReadAll(params Filter[] filters)
        {
            return (await store.ReadAsync(null, filters, null, 1, int.MaxValue)).Results;
        }

        private async Task UpdateSyncPending()
        {
            // Only whether any flagged row exists matters, so only the total count is used.
            var pending = (await store.ReadAsync(null, new[] { Filter.Equal(PasswordInfoColumns.SyncPending, true) }, null, 1, 1)).TotalCount > 0;
            if (pending != syncPending)
            {
                syncPending = pending;
                var handler = PropertyChanged;
                if (handler != null) handler(this, new PropertyChangedEventArgs("SyncPending"));
            }
        }

        private void RaiseDataChanged()
        {
            var handler = DataChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private static string Normalize(string domain)
        {
            return (domain ?? string.Empty).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Posts to the server. A server that can't be reached, and any answer but success, fail
        /// with a PasswordServiceException; "not found" with the given code.
        /// </summary>
        private async Task<T> Post<T>(string path, object body, ErrorCode notFound)
        {
            try
            {
                var response = await server.PostAsJsonAsync(path, body);
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new PasswordServiceException(notFound);
                }
                if (!response.IsSuccessStatusCode)
                {
                    throw new PasswordServiceException(ErrorCode.ServerError);
                }
                return await response.Content.ReadFromJsonAsync<T>();
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
            {
                // Covers a failed connection and the 15-second timeout, which HttpClient reports
                // as TaskCanceledException; the PasswordServiceException thrown above isn't
                // matched by the filter and passes through unchanged.
                throw new PasswordServiceException(ErrorCode.ServerUnreachable);
            }
        }

        private class CircleReply
        {
            public string CircleId { get; set; }
        }

        private class CodeReply
        {
            public string Code { get; set; }
        }

        private class SyncMessage
        {
            public long Version { get; set; }
            public SiteRecord[] Sites { get; set; }
        }

        /// <summary>
        /// A site as it travels to and from the server; LastModified in UTC ticks.
        /// </summary>
        private class SiteRecord
        {
            public string Domain { get; set; }
            public string UserName { get; set; }
            public int Length { get; set; }
            public SpecialCharacterRequirement SpecialCharacterRequirement { get; set; }
            public bool IsDeleted { get; set; }
            /// <summary>
            /// Ticks keep full precision across the wire, and Sync compares them directly with the
            /// local row's ticks.
            /// </summary>
            public long LastModified { get; set; }

            public static SiteRecord From(PasswordInfo p)
            {
                return new SiteRecord { Domain = p.Domain, UserName = p.UserName, Length = p.Length, SpecialCharacterRequirement = p.SpecialCharacterRequirement, IsDeleted = p.IsDeleted, LastModified = p.LastModified.Ticks };
            }

            public PasswordInfo ToPasswordInfo()
            {
                // Normalized again so that a server domain in another case or with spaces matches
                // the local row.
                return new PasswordInfo { Domain = Normalize(Domain), UserName = UserName, Length = Length, SpecialCharacterRequirement = SpecialCharacterRequirement, IsDeleted = IsDeleted, LastModified = new DateTime(LastModified) };
            }
        }
    }
}
