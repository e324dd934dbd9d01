/*
 * Keeps the service's settings in memory and rewrites the whole JSON file on every set, so a
 * restart reads back the last values; a missing file starts from defaults, with IsFirstRun true.
 */
using System.ComponentModel;
using System.IO;
using System.Text.Json;

namespace PasswordHopper.ClientShared
{
    /// <summary>
    /// The service's settings, kept in a JSON file so that they last across starts.
    /// </summary>
    public class PasswordServiceSettings : IPasswordServiceSettings
    {
        private readonly string path;
        private Values values;

        public PasswordServiceSettings(string path)
        {
            this.path = path;
            // Read once here; later changes to the file by anything else aren't seen.
            values = File.Exists(path) ? JsonSerializer.Deserialize<Values>(File.ReadAllText(path)) : new Values();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsFirstRun
        {
            get { return values.IsFirstRun; }
            set { values.IsFirstRun = value; Changed("IsFirstRun"); }
        }

        public string CircleId
        {
            get { return values.CircleId; }
            // Both names are announced because HasCircleId is derived from CircleId.
            set { values.CircleId = value; Changed("CircleId", "HasCircleId"); }
        }

        public bool HasCircleId
        {
            get { return !string.IsNullOrEmpty(CircleId); }
        }

        /// <summary>
        /// The server's version of the group's sites at the last sync.
        /// </summary>
        internal long SyncVersion
        {
            get { return values.SyncVersion; }
            // Written to disk like the rest, but it raises no PropertyChanged.
            set { values.SyncVersion = value; Changed(); }
        }

        private void Changed(params string[] names)
        {
            // The file is written before any handler runs, so the value is saved even if a handler
            // throws.
            File.WriteAllText(path, JsonSerializer.Serialize(values));
            foreach (var name in names)
            {
                var handler = PropertyChanged;
                if (handler != null) handler(this, new PropertyChangedEventArgs(name));
            }
        }

        private class Values
        {
            public bool IsFirstRun { get; set; } = true;
            public string CircleId { get; set; }
            public long SyncVersion { get; set; }
        }
    }
}
