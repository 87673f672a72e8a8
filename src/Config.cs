/*
 * Saves the user's settings as JSON in the roaming app-data folder and keeps secrets there only in
 * encrypted form. The session token and company passwords are encrypted with Windows DPAPI for the
 * current user. Token and LoggedIn decrypt on every read, so a value that cannot be decrypted
 * simply reads as logged out. Pref creates per-company settings on demand and makes sure each one
 * has a random link key.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Zaltavio
{
    public class CompanyPref
    {
        public string Protect = "link";     // "link" or "password"
        public string LinkKey = "";         // key in the share link fragment
        public string PasswordEnc = "";     // DPAPI-encrypted password (only when Protect == password)
        public string Name = "";
    }

    public class AppConfig
    {
        public string ApiBase = "https://zaltavio.example";
        public string Email = "";
        public string UserName = "";
        public string TokenEnc = "";        // DPAPI-encrypted session token
        public string TallyHost = "localhost";
        public int TallyPort = 9000;
        public int LocalPort = 9077;
        public bool AskOnClose = true;
        /// <summary>
        /// Keyed by the company key from the export. Load replaces a null map, so callers can index
        /// it directly.
        /// </summary>
        public Dictionary<string, CompanyPref> Companies = new Dictionary<string, CompanyPref>();

        static readonly JavaScriptSerializer Js = new JavaScriptSerializer();
        public static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZALTAVIO"); } }
        public static string LocalDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZALTAVIO"); } }
        static string FilePath { get { return Path.Combine(Dir, "app.json"); } }

        /// <summary>
        /// A missing file, or any read or parse error, falls back to defaults instead of failing
        /// startup.
        /// </summary>
        public static AppConfig Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var c = Js.Deserialize<AppConfig>(File.ReadAllText(FilePath, Encoding.UTF8));
                    if (c != null) { if (c.Companies == null) c.Companies = new Dictionary<string, CompanyPref>(); return c; }
                }
            }
            catch { }
            return new AppConfig();
        }
        public void Save()
        {
            Directory.CreateDirectory(Dir);
            // Writing a temp file and then swapping it in with File.Replace or File.Move means a
            // crash during the write leaves the previous app.json intact.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, Js.Serialize(this), new UTF8Encoding(false));
            if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null); else File.Move(tmp, FilePath);
        }

        /// <summary>
        /// ScriptIgnore keeps the decrypted token out of app.json, so only TokenEnc is saved.
        /// Setting null or empty stores "".
        /// </summary>
        [ScriptIgnore]
        public string Token { get { return Unprotect(TokenEnc); } set { TokenEnc = Protect(value); } }
        [ScriptIgnore]
        public bool LoggedIn { get { return !string.IsNullOrEmpty(Token); } }

        public CompanyPref Pref(string key)
        {
            CompanyPref p;
            if (!Companies.TryGetValue(key, out p)) { p = new CompanyPref(); Companies[key] = p; }
            // An empty key is filled in even for existing entries, so every returned CompanyPref
            // has a link key.
            if (p.LinkKey == null || p.LinkKey.Length == 0) p.LinkKey = NewKey();
            return p;
        }
        public static string NewKey()
        {
            var b = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            // 16 random bytes give 22 base64 characters once the "==" padding is dropped. Swapping
            // + and / for - and _ makes the key safe to put in a URL fragment.
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// If DPAPI fails, the result is "" and the value is lost, unless the test environment
        /// variable is "1". In that case the value is stored as plain base64 with a "P:" prefix,
        /// which Unprotect recognises.
        /// </summary>
        public static string Protect(string plain)
        {
            if (string.IsNullOrEmpty(plain)) return "";
            // The fixed entropy bytes must match the ones in Unprotect. CurrentUser scope means
            // only the same Windows user can decrypt.
            try { return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Encoding.UTF8.GetBytes("ZALTAVIO"), DataProtectionScope.CurrentUser)); }
            catch { return Environment.GetEnvironmentVariable("ZALTAVIO_TEST") == "1" ? "P:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(plain)) : ""; }
        }
        public static string Unprotect(string enc)
        {
            if (string.IsNullOrEmpty(enc)) return "";
            // The "P:" form can be read only while the test variable is set; otherwise it reads as
            // "".
            if (enc.StartsWith("P:")) return Environment.GetEnvironmentVariable("ZALTAVIO_TEST") == "1" ? Encoding.UTF8.GetString(Convert.FromBase64String(enc.Substring(2))) : "";
            // Data from another user or machine, or bad base64, fails here and reads as "".
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(enc), Encoding.UTF8.GetBytes("ZALTAVIO"), DataProtectionScope.CurrentUser)); }
            catch { return ""; }
        }
    }
}
