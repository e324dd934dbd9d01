/*
 * Defines the stored site entry and the column descriptors the data service uses to read and write
 * it. Columns puts the base ID column first, followed by every descriptor in All. Each
 * descriptor's getter and setter copy one property to and from a stored value.
 */
using System;
using System.Linq;
using CrossPlatformRuntime.DataStore;

namespace PasswordHopper.Core
{
    /// <summary>
    /// Which special characters a site's password holds: none, exactly one, or symbols anywhere.
    /// </summary>
    public enum SpecialCharacterRequirement
    {
        /// <summary>
        /// Enum values are bound as their integer value, so None, One and Symbol are stored as 0, 1
        /// and 2. Reordering these members changes what existing rows mean.
        /// </summary>
        None,
        One,
        Symbol
    }

    /// <summary>
    /// A saved site. The master password is never stored; the site's password is computed from it.
    /// </summary>
    [SchemaVersion(1)]
    public class PasswordInfo : GeneratedObject
    {
        public const int DefaultLength = 12;

        public string Domain { get; set; }
        public string UserName { get; set; }
        public int Length { get; set; }
        public SpecialCharacterRequirement SpecialCharacterRequirement { get; set; }
        public bool IsDeleted { get; set; }
        /// <summary>
        /// Bound as DateTime ticks when written.
        /// </summary>
        public DateTime LastModified { get; set; }
        public bool SyncPending { get; set; }

        public override Column[] Columns
        {
            get { return base.Columns.Concat(PasswordInfoColumns.All).ToArray(); }
        }
    }

    public static class PasswordInfoColumns
    {
        /// <summary>
        /// Domain is the only logical key component of this type, so UserName is not part of the
        /// key.
        /// </summary>
        public static readonly Column<PasswordInfo> Domain = new Column<PasswordInfo>("Domain", typeof(string), null, p => p.Domain, (p, v) => p.Domain = (string)v) { IsLogicalKeyComponent = true };
        public static readonly Column<PasswordInfo> UserName = new Column<PasswordInfo>("UserName", typeof(string), null, p => p.UserName, (p, v) => p.UserName = (string)v);
        public static readonly Column<PasswordInfo> Length = new Column<PasswordInfo>("Length", typeof(int), null, p => p.Length, (p, v) => p.Length = (int)v);
        public static readonly Column<PasswordInfo> SpecialCharacterRequirement = new Column<PasswordInfo>("SpecialCharacterRequirement", typeof(SpecialCharacterRequirement), null, p => p.SpecialCharacterRequirement, (p, v) => p.SpecialCharacterRequirement = (SpecialCharacterRequirement)v);
        public static readonly Column<PasswordInfo> IsDeleted = new Column<PasswordInfo>("IsDeleted", typeof(bool), null, p => p.IsDeleted, (p, v) => p.IsDeleted = (bool)v);
        public static readonly Column<PasswordInfo> LastModified = new Column<PasswordInfo>("LastModified", typeof(DateTime), null, p => p.LastModified, (p, v) => p.LastModified = (DateTime)v);
        public static readonly Column<PasswordInfo> SyncPending = new Column<PasswordInfo>("SyncPending", typeof(bool), null, p => p.SyncPending, (p, v) => p.SyncPending = (bool)v);

        /// <summary>
        /// Static initializers run in the order they appear, so All must come after the fields it
        /// lists, or it would hold nulls. Its order also sets the column order after ID.
        /// </summary>
        internal static readonly Column[] All = { Domain, UserName, Length, SpecialCharacterRequirement, IsDeleted, LastModified, SyncPending };
    }
}
