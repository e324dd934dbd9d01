/*
 * Lazily caches the linked SQLite library version and whether that version is at least 3.7.15,
 * computing each on first read and reusing it afterwards; neither cache is guarded by a lock.
 */
using CrossPlatformRuntime.DataStore.Sqlite.Interop;
using System;

namespace CrossPlatformRuntime.DataStore.Sqlite
{
    internal static class SQLite3Functionality
    {
        private static Version _sqliteVersion = null;
        private static bool? _supportsInstr;
        internal static Version SQLiteVersion
        {
            get
            {
                if (_sqliteVersion == null)
                {
                    try
                    {
                        string versionText = SQLite3.GetVersion();
                        // Version.Parse needs two to four numeric parts, so "3.8.2" parses; any
                        // text it rejects falls into the catch below.
                        _sqliteVersion = Version.Parse(versionText);
                    }
                    catch
                    {
                        // If this fails for any reason go back to 1.0 so
                        // anyone checking for a higher version will turn
                        // off their unsupported features.
                        _sqliteVersion = new Version("1.0.0");
                    }
                }

                return _sqliteVersion;
            }
        }

        internal static bool SupportsInstrOperator
        {
            get
            {
                if (!_supportsInstr.HasValue)
                {
                    // For example 3.8.2 gives true, while 3.7.14 and the 1.0.0 fallback give
                    // false.
                    _supportsInstr = SQLiteVersion >= new Version("3.7.15");
                }

                return _supportsInstr.Value;
            }
        }
    }
}
