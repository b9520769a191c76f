using System;
using System.IO;
using System.Web.Script.Serialization;

namespace Rensavia
{
    // The profile the first-launch assistant fills in: who uses this computer. Stored as JSON
    // in the app's data folder. Old profile files may still carry extra fields; the JavaScript
    // serializer simply ignores what the class does not declare.
    public class Profile
    {
        /// <summary>
        /// Rebuilt on each access, so it follows Paths.Data rather than a value captured at
        /// startup.
        /// </summary>
        private static string FilePath
        {
            get { return Path.Combine(Paths.Data, "profile.json"); }
        }

        /// <summary>
        /// The saved profile, or null when there is none (first run) or when the one there
        /// cannot be read.
        /// </summary>
        public static Profile Load()
        {
            // Any read or parse failure is logged and treated the same as no file, so the caller
            // sees null either way.
            try
            {
                if (File.Exists(FilePath))
                {
                    Profile p = new JavaScriptSerializer().Deserialize<Profile>(File.ReadAllText(FilePath));
                    // A file holding only "null" deserializes to null and also falls through to
                    // the null return.
                    if (p != null) return p;
                }
            }
            catch (Exception e)
            {
                Log.Write("Profile load: " + e.Message);
            }
            return null;
        }

        public void Save()
        {
            // The whole JSON goes through WriteAtomic in one call rather than a direct write to
            // the file.
            Store.WriteAtomic(FilePath, new JavaScriptSerializer().Serialize(this));
        }

        // Shown in the top bar. Deliberately not persisted — always derived from the name
        // currently entered.
        [ScriptIgnore]
        public string Initials
        {
            get
            {
                string first = FirstName.Trim();
                string last = LastName.Trim();
                // First letter of each trimmed name, e.g. " ada " + "lovelace" gives "aL",
                // upper-cased to "AL"; one empty name leaves a single letter.
                string i = (first.Length > 0 ? first.Substring(0, 1) : "")
                         + (last.Length > 0 ? last.Substring(0, 1) : "");
                // Both names blank yields "E", so the top bar never shows an empty badge.
                return i.Length > 0 ? i.ToUpperInvariant() : "E";
            }
        }

        public string FirstName = "";
        public string LastName = "";
        public string UserName = "";
    }
}
