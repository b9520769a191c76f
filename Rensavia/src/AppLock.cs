using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Rensavia
{
    // The app's own lock. Derived secrets only — a PIN and a password, each stored as a salted
    // PBKDF2 hash (310,000 iterations, SHA-256).
    //
    //   • a 6-digit PIN — the everyday way in
    //   • a password    — 6+ characters, an uppercase letter, a number and a symbol
    //   • Microsoft SSO — optional; a sign-in counts only for the linked tenant + object id
    //   • escalation    — 5 wrong PINs require the password; 5 wrong passwords wait, doubling
    //                     from 30s up to 15 minutes
    //   • reset         — wipes the saved credentials made on this machine
    public static class AppLock
    {
        // ─────────────────────────────────────────────────────────────────────────
        // State — one JSON record kept as a saved credential
        // ─────────────────────────────────────────────────────────────────────────

        private const int Iterations = 310000;

        // Two separate counters:
        //   · 5 wrong PINs → PIN entry stops; unlock needs the password
        //   · 5 wrong passwords → a growing wait (30s doubling to 15 min)
        public const int MaxPinTries = 5;
        /// <summary>
        /// Counted separately from PinFails; only this counter drives LockedUntilUtc.
        /// </summary>
        public const int FreePasswordTries = 5;   // failures before the password waits grow

        private class State
        {
            public int Version = 1;
            /// <summary>
            /// Stored per record so a hash is always checked with the iteration count it was made
            /// with, even if Iterations changes later.
            /// </summary>
            public int Iter = Iterations;
            public string PinSalt = "", PinHash = "";
            public string PwSalt = "", PwHash = "";
            public int PinFails = 0;
            public int PwFails = 0;
            /// <summary>
            /// DateTime ticks in UTC; 0 means no wait is set.
            /// </summary>
            public long LockedUntilUtc = 0;
            // Microsoft SSO — empty when not set up.
            public string SsoTenant = "", SsoClient = "", SsoOid = "", SsoUpn = "", SsoName = "";
            /// <summary>
            /// Defaults to true, and ClearSso puts it back to true.
            /// </summary>
            public bool SsoPrompt = true;
        }

        private static string CredId
        {
            // A test run keeps its own lock so it can't touch a real one (or be locked out of one).
            get { return string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("RENSAVIA_DATA_DIR")) ? "_lock" : "_lock-test"; }
        }

        private static State Read()
        {
            string json = Creds.Read(CredId);
            // A missing or empty credential means no lock has been set up, which callers see as
            // NoLock or Exists false.
            if (string.IsNullOrEmpty(json)) return null;
            try { return new JavaScriptSerializer().Deserialize<State>(json); }
            catch (Exception e) { Log.Write("Lock read: " + e.Message); return null; }
        }

        private static void Write(State s)
        {
            Creds.Save(CredId, "RENSAVIA app lock (hashes only)", new JavaScriptSerializer().Serialize(s));
        }

        public static bool Exists { get { return Read() != null; } }

        // ─────────────────────────────────────────────────────────────────────────
        // The PIN — 6 digits, nothing a thief would try first
        // ─────────────────────────────────────────────────────────────────────────

        // "123456" and "111111" are the first guesses of every script.
        public static string CheckPin(string pin)
        {
            // Only a non-null string of exactly six digits gets past this check.
            if (pin == null || pin.Length != 6 || !pin.All(char.IsDigit))
                return "The PIN must be exactly 6 digits.";
            if (pin.Distinct().Count() == 1)
                return "Pick a PIN that isn't one repeated digit.";
            // The strings wrap past 9 and 0, so wrapping runs such as "890123" or "109876" are
            // refused as well as "123456".
            if ("0123456789012345".Contains(pin) || "9876543210987654".Contains(pin))
                return "Pick a PIN that isn't a simple sequence like 123456.";
            return null;
        }

        // ── the password ─────────────────────────────────────────────────────────

        // Each rule on its own, for the live checklist: length 6+, uppercase, a number, a symbol.
        public static bool[] PasswordRules(string pw)
        {
            pw = pw ?? "";
            // Order matters: CheckPassword reads these by index 0 to 3 in the same order.
            return new[] {
                pw.Length >= 6,
                pw.Any(char.IsUpper),
                pw.Any(char.IsDigit),
                pw.Any(ch => !char.IsLetterOrDigit(ch) && !char.IsWhiteSpace(ch)),
            };
        }

        // Null when the password meets the bar; otherwise the first thing it's missing.
        public static string CheckPassword(string pw)
        {
            bool[] r = PasswordRules(pw);
            if (!r[0]) return "The password needs at least 6 characters.";
            if (!r[1]) return "The password needs an uppercase letter.";
            if (!r[2]) return "The password needs a digit.";
            if (!r[3]) return "The password needs a symbol, like ! ? # @.";
            return null;
        }

        // ─────────────────────────────────────────────────────────────────────────
        // Hashing — PBKDF2-SHA256 over the derived secret. Only hashes are stored,
        // never the PIN or password; constant-time comparison throughout.
        // ─────────────────────────────────────────────────────────────────────────

        private static byte[] Hash(string secret, byte[] salt, int iter)
        {
            // The secret is encoded as UTF-8, so the same characters give the same hash on every
            // machine; 32 bytes matches the SHA-256 output size.
            using (var pb = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(secret), salt, iter, HashAlgorithmName.SHA256))
                return pb.GetBytes(32);
        }

        private static void SetSecret(string secret, int iter, out string saltB64, out string hashB64)
        {
            // A fresh random salt on every set, so setting the same PIN twice stores different
            // hashes.
            byte[] salt = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            saltB64 = Convert.ToBase64String(salt);
            hashB64 = Convert.ToBase64String(Hash(secret, salt, iter));
        }

        private static bool Same(string secret, string saltB64, string hashB64, int iter)
        {
            // A missing salt or hash never matches, so a half-written record refuses every secret.
            if (string.IsNullOrEmpty(saltB64) || string.IsNullOrEmpty(hashB64)) return false;
            byte[] stored = Convert.FromBase64String(hashB64);
            byte[] given = Hash(secret ?? "", Convert.FromBase64String(saltB64), iter);
            // A length mismatch alone makes diff non-zero, and the loop runs over every byte
            // without stopping early, so timing does not depend on where the first difference is.
            int diff = stored.Length ^ given.Length;
            for (int i = 0; i < Math.Min(stored.Length, given.Length); i++) diff |= stored[i] ^ given[i];
            return diff == 0;
        }

        // ─────────────────────────────────────────────────────────────────────────
        // Create / change
        // ─────────────────────────────────────────────────────────────────────────

        public static void Create(string pin, string password)
        {
            // A new State starts with all counters at zero and no SSO link, so Create also drops
            // any earlier SSO settings.
            var s = new State();
            SetSecret(pin, s.Iter, out s.PinSalt, out s.PinHash);
            SetSecret(password, s.Iter, out s.PwSalt, out s.PwHash);
            Write(s);
        }

        // Change just the PIN — needs the current password first (the caller's contract).
        public static void ChangePin(string pin)
        {
            var s = Read() ?? new State();
            // Hashed with the record's own count, which the unchanged password's hash was made
            // with, because both hashes are checked with the single stored Iter.
            SetSecret(pin, s.Iter, out s.PinSalt, out s.PinHash);
            // Only the PIN counter is cleared here; password failures and any wait stay as they
            // were.
            s.PinFails = 0;
            Write(s);
        }

        public static void ChangePassword(string password)
        {
            var s = Read() ?? new State();
            SetSecret(password, s.Iter, out s.PwSalt, out s.PwHash);
            s.PwFails = 0;
            // A new password also lifts any running wait.
            s.LockedUntilUtc = 0;
            Write(s);
        }

        // ─────────────────────────────────────────────────────────────────────────
        // Verification and the failure counters
        // ─────────────────────────────────────────────────────────────────────────

        public enum Result { Ok, Wrong, PinBlocked, Waiting, NoLock }

        // How long before the next password attempt is allowed — 0 when free.
        public static TimeSpan WaitLeft
        {
            get
            {
                State s = Read();
                if (s == null || s.LockedUntilUtc == 0) return TimeSpan.Zero;
                // Rebuilt as a UTC DateTime so the subtraction against UtcNow is like for like.
                TimeSpan left = new DateTime(s.LockedUntilUtc, DateTimeKind.Utc) - DateTime.UtcNow;
                // A wait that has already passed reads as zero rather than a negative span.
                return left > TimeSpan.Zero ? left : TimeSpan.Zero;
            }
        }

        // Wrong PINs count up to MaxPinTries, then PIN entry stops until the password is used.
        public static bool PinBlocked { get { State s = Read(); return s != null && s.PinFails >= MaxPinTries; } }
        public static int PinTriesLeft { get { State s = Read(); return s == null ? 0 : Math.Max(0, MaxPinTries - s.PinFails); } }

        public static Result VerifyPin(string pin)
        {
            var s = Read();
            if (s == null) return Result.NoLock;
            // Once blocked, the PIN is not even hashed; only a password or SSO success clears
            // PinFails.
            if (s.PinFails >= MaxPinTries) return Result.PinBlocked;
            bool ok = Same(pin, s.PinSalt, s.PinHash, s.Iter);
            // A right PIN clears every counter and any password wait, not just the PIN counter.
            if (ok) { s.PinFails = 0; s.PwFails = 0; s.LockedUntilUtc = 0; Write(s); return Result.Ok; }
            s.PinFails = s.PinFails + 1;
            Write(s);
            Log.Write("Unlock: wrong PIN (" + s.PinFails + ")");
            // The fifth wrong PIN already reports PinBlocked, so the caller can switch to the
            // password at once.
            return s.PinFails >= MaxPinTries ? Result.PinBlocked : Result.Wrong;
        }

        public static Result VerifyPassword(string password)
        {
            var s = Read();
            if (s == null) return Result.NoLock;
            // While a wait runs, the password is not checked and the attempt is not counted.
            if (s.LockedUntilUtc != 0 && new DateTime(s.LockedUntilUtc, DateTimeKind.Utc) > DateTime.UtcNow)
                return Result.Waiting;
            bool ok = Same(password, s.PwSalt, s.PwHash, s.Iter);
            if (ok) { s.PinFails = 0; s.PwFails = 0; s.LockedUntilUtc = 0; Write(s); return Result.Ok; }
            s.PwFails = s.PwFails + 1;
            if (s.PwFails >= FreePasswordTries)
            {
                // Starting at the fifth failure: 5 → 30s, 6 → 60s, 7 → 120s, 8 → 240s, 9 → 480s,
                // and from 10 on the 960s that would follow is held at 900s.
                double wait = Math.Min(900, 30 * Math.Pow(2, s.PwFails - FreePasswordTries));
                s.LockedUntilUtc = DateTime.UtcNow.AddSeconds(wait).Ticks;
            }
            Write(s);
            Log.Write("Unlock: wrong password (" + s.PwFails + ")");
            // A failure that starts a wait still returns Wrong; the next attempt is the one that
            // gets Waiting.
            return Result.Wrong;
        }

        // ─────────────────────────────────────────────────────────────────────────
        // Microsoft SSO
        // ─────────────────────────────────────────────────────────────────────────

        // The configured account, or null when SSO isn't set up (or the lock went away).
        public static SsoConfig Sso
        {
            get
            {
                State s = Read();
                // All three of oid, tenant and client id must be present, otherwise SSO counts as
                // not set up.
                if (s == null || string.IsNullOrEmpty(s.SsoOid) || string.IsNullOrEmpty(s.SsoTenant) ||
                    string.IsNullOrEmpty(s.SsoClient)) return null;
                return new SsoConfig { Tenant = s.SsoTenant, ClientId = s.SsoClient, Oid = s.SsoOid,
                                       Upn = s.SsoUpn, Name = s.SsoName, AlwaysPrompt = s.SsoPrompt };
            }
        }

        // Save a verified account.
        public static void SetSso(SsoConfig cfg)
        {
            var s = Read();
            // SSO is stored inside the lock record, so there must already be one to attach it to.
            if (s == null) throw new InvalidOperationException("Set up a PIN and password first.");
            s.SsoTenant = cfg.Tenant; s.SsoClient = cfg.ClientId; s.SsoOid = cfg.Oid;
            // UPN and name are optional and stored as empty rather than null.
            s.SsoUpn = cfg.Upn ?? ""; s.SsoName = cfg.Name ?? ""; s.SsoPrompt = cfg.AlwaysPrompt;
            Write(s);
        }

        public static void ClearSso()
        {
            var s = Read();
            if (s == null) return;
            s.SsoTenant = s.SsoClient = s.SsoOid = s.SsoUpn = s.SsoName = "";
            s.SsoPrompt = true;
            Write(s);
            // The separately stored SSO secret goes too, under the same test or real credential
            // id.
            Creds.Delete(SsoSecretId);
        }

        public static string SsoSecretId { get { return CredId + "-sso-secret"; } }

        public class SsoConfig
        {
            public string Tenant, ClientId, Oid, Upn, Name;
            public bool AlwaysPrompt;
        }

        // A Microsoft sign-in counts only when it produced the account linked here (tenant + oid).
        public static Result VerifySso(string tid, string oid)
        {
            var s = Read();
            if (s == null) return Result.NoLock;
            // Case-insensitive match on tenant and object id; the UPN and display name play no
            // part in the decision.
            if (!string.Equals(s.SsoTenant, tid, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(s.SsoOid, oid, StringComparison.OrdinalIgnoreCase))
            {
                Log.Write("Unlock: Microsoft sign-in with an account that isn't linked to RENSAVIA");
                return Result.Wrong;
            }
            // A matching sign-in clears the same counters and wait as a right PIN or password.
            s.PinFails = 0; s.PwFails = 0; s.LockedUntilUtc = 0;
            Write(s);
            return Result.Ok;
        }

        // ── reset ────────────────────────────────────────────────────────────────

        // Wipes what this app made on this computer: its saved passwords.
        public static void ResetEverything()
        {
            // Removes every saved credential of the app, including the lock record and the SSO
            // secret, so Exists reads false afterwards.
            Creds.DeleteAll();
            Log.Write("App lock reset: saved RENSAVIA passwords removed");
        }
    }
}
