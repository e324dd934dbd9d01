/*
 * Declares what the client screens use from the password store: reading and changing saved sites,
 * joining and leaving a sync group, and the events that announce changes. In the shown
 * implementation, server failures are thrown as PasswordServiceException, except in Sync, which
 * reports them through SyncCompleted. Each ErrorCode maps to a user-facing text in ErrorStrings,
 * and the same text becomes the exception's Message.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using CrossPlatformRuntime.DataStore;
using PasswordHopper.Core;

namespace PasswordHopper.ClientShared
{
    /// <summary>
    /// The saved sites of this device, and their sync with the other devices of its group.
    /// </summary>
    public interface IPasswordService : INotifyPropertyChanged
    {
        IPasswordServiceSettings Settings { get; }

        /// <summary>
        /// True while local changes wait to be sent to the group.
        /// </summary>
        bool SyncPending { get; }

        /// <summary>
        /// PasswordService raises this after every local change and after a sync that stored at
        /// least one site from the group.
        /// </summary>
        event EventHandler DataChanged;
        /// <summary>
        /// Succeeded is false when the sync hit a PasswordServiceException; PasswordService raises
        /// nothing when it returns early outside a group.
        /// </summary>
        event EventHandler<SyncCompletedEventArgs> SyncCompleted;

        Task Sync();
        Task SavePassword(params PasswordInfo[] infos);
        Task SoftDelete(PasswordInfo info);
        Task<PasswordInfo> GetPasswordByDomain(string domain);
        Task<PasswordInfo[]> ReadAllNonDeletedPasswords(Filter[] filters);

        /// <summary>
        /// Creates a group on the server and makes this device its first member.
        /// </summary>
        Task CreateClientIdAsync();
        Task<string> GetJoinCodeAsync();
        Task JoinCircleAsync(string code);
        Task LeaveCircle();
    }

    public interface IPasswordServiceSettings : INotifyPropertyChanged
    {
        bool IsFirstRun { get; set; }
        string CircleId { get; set; }
        /// <summary>
        /// PasswordServiceSettings gives false for both a null and an empty CircleId.
        /// </summary>
        bool HasCircleId { get; }
    }

    public class SyncCompletedEventArgs : EventArgs
    {
        public SyncCompletedEventArgs(bool succeeded)
        {
            Succeeded = succeeded;
        }

        public bool Succeeded { get; private set; }
    }

    public enum ErrorCode
    {
        ServerUnreachable,
        ServerError,
        NoGroup,
        InvalidJoinCode,
        SyncFailed
    }

    public class PasswordServiceException : Exception
    {
        public PasswordServiceException(ErrorCode errorCode) : base(ErrorStrings.Get(errorCode))
        {
            ErrorCode = errorCode;
        }

        public ErrorCode ErrorCode { get; private set; }
    }

    public static class ErrorStrings
    {
        /// <summary>
        /// ServerError, and any value without its own case, falls to the default text.
        /// </summary>
        public static string Get(ErrorCode code)
        {
            switch (code)
            {
                case ErrorCode.ServerUnreachable:
                    return "The sync server can't be reached. Check your connection and try again.";
                case ErrorCode.NoGroup:
                    return "This device is in no group yet. Create or join one first.";
                case ErrorCode.InvalidJoinCode:
                    return "That code joins no group. Check it and try again.";
                case ErrorCode.SyncFailed:
                    return "Your sites could not be synced. They will be synced later.";
                default:
                    return "The sync server answered with an error. Try again later.";
            }
        }
    }
}
