/*
 * Tests the app lock's PIN, password and SSO checks, its retry limits and its PIN and password
 * rules. Each test starts in the empty data and sync folders that TempFolders sets up for it. A
 * test creates a lock with AppLock.Create, then calls the Verify methods and reads PinTriesLeft,
 * PinBlocked and WaitLeft after each one, so the order of calls inside a test is part of what is
 * checked. One test saves a hand-made lock record through Creds under "_lock-test", with its own
 * iteration count.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace Rensavia.Tests
{
    /// <summary>
    /// The app lock through Creds, as LogonWindow and Onboarding use it. Every PIN or password
    /// checked costs a PBKDF2 hash (about 2 s under Mono), so related cases share one lock.
    /// </summary>
    public class AppLockTests : TempFolders
    {
        /// <summary>
        /// Both pass the rules the last test checks: the PIN is six digits that are neither one
        /// repeated digit nor a sequence, and the password has an uppercase letter, a digit and a
        /// symbol.
        /// </summary>
        const string Pin = "482913", Password = "Harbor#7";

        [Fact]
        public void SetUpUnlockLinkSsoAndResetEverything()
        {
            // The folders are fresh, so no lock exists before Create.
            Assert.False(AppLock.Exists);
            AppLock.Create(Pin, Password);
            Assert.True(AppLock.Exists);
            Assert.Equal(AppLock.Result.Ok, AppLock.VerifyPin(Pin));
            Assert.Equal(AppLock.Result.Ok, AppLock.VerifyPassword(Password));

            // Only the linked tenant and object id unlock; case does not matter.
            Assert.Equal(AppLock.Result.Wrong, AppLock.VerifySso("tenant-1", "user-1"));
            // Linking stores the tenant, client id, object id and UPN, but the checks that follow
            // compare only the tenant and the object id.
            AppLock.SetSso(new AppLock.SsoConfig { Tenant = "tenant-1", ClientId = "client-1", Oid = "user-1", Upn = "ada@example.com" });
            Assert.Equal(AppLock.Result.Ok, AppLock.VerifySso("TENANT-1", "User-1"));
            Assert.Equal(AppLock.Result.Wrong, AppLock.VerifySso("tenant-1", "user-2"));
            Assert.Equal(AppLock.Result.Wrong, AppLock.VerifySso("tenant-2", "user-1"));

            // A reset removes the lock and every saved connection password with it.
            Creds.Save("conn-1", "alice", "s3cret");
            // GatewayCredId gives the gateway its own Creds entry, so the reset has more than one
            // saved password to remove.
            Creds.Save(new Connection().GatewayCredId, "gw", "gw-secret");
            AppLock.ResetEverything();
            Assert.False(AppLock.Exists);
            Assert.Null(AppLock.Sso);
            Assert.False(Creds.Has("conn-1"));
            // After a reset, verifying reports NoLock rather than Wrong.
            Assert.Equal(AppLock.Result.NoLock, AppLock.VerifyPin(Pin));
        }

        [Fact]
        public void FiveWrongPinsBlockThePinUntilThePasswordIsUsed()
        {
            AppLock.Create(Pin, Password);
            // Each miss lowers PinTriesLeft by one: the first wrong PIN leaves 4 and the fourth
            // leaves 1, so the fifth wrong PIN is the one that blocks.
            for (int left = 4; left > 0; left--)
            {
                Assert.Equal(AppLock.Result.Wrong, AppLock.VerifyPin("000001"));
                Assert.Equal(left, AppLock.PinTriesLeft);
            }
            Assert.Equal(AppLock.Result.PinBlocked, AppLock.VerifyPin("000001"));
            Assert.True(AppLock.PinBlocked);
            // Even the right PIN is refused now.
            Assert.Equal(AppLock.Result.PinBlocked, AppLock.VerifyPin(Pin));

            // The right password lifts the block, and the PIN check after it shows that the
            // correct PIN works again.
            Assert.Equal(AppLock.Result.Ok, AppLock.VerifyPassword(Password));
            Assert.False(AppLock.PinBlocked);
            Assert.Equal(AppLock.Result.Ok, AppLock.VerifyPin(Pin));
        }

        [Fact]
        public void WrongPasswordsFromTheFifthOnWaitUntilThePasswordIsChanged()
        {
            AppLock.Create(Pin, Password);
            // The first four wrong passwords are answered at once, and WaitLeft stays zero.
            for (int i = 1; i <= 4; i++)
            {
                Assert.Equal(AppLock.Result.Wrong, AppLock.VerifyPassword("Wrong#" + i));
                Assert.Equal(TimeSpan.Zero, AppLock.WaitLeft);
            }
            Assert.Equal(AppLock.Result.Wrong, AppLock.VerifyPassword("Wrong#5"));
            // The fifth miss starts a wait. The range leaves room for the seconds that pass
            // between the wait starting and this read.
            Assert.InRange(AppLock.WaitLeft.TotalSeconds, 25, 30);
            // While the wait runs even the right password is not checked.
            Assert.Equal(AppLock.Result.Waiting, AppLock.VerifyPassword(Password));

            // ChangePassword takes no old password, and it clears the running wait.
            AppLock.ChangePassword("Tidal$9x");
            Assert.Equal(TimeSpan.Zero, AppLock.WaitLeft);
            Assert.Equal(AppLock.Result.Ok, AppLock.VerifyPassword("Tidal$9x"));
        }

        [Fact]
        public void ChangingOneSecretKeepsTheOtherOfARecordMadeWithAnEarlierCount()
        {
            // A lock record as an earlier version wrote it, hashed with 1,000 iterations.
            Func<string, string[]> hash = secret =>
            {
                byte[] salt = Guid.NewGuid().ToByteArray();
                // PBKDF2 with SHA-256 and 1,000 iterations, using a 16-byte salt taken from a
                // GUID, gives a 32-byte hash. Both salt and hash are kept as Base64.
                using (var pb = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(secret), salt, 1000, HashAlgorithmName.SHA256))
                    return new[] { Convert.ToBase64String(salt), Convert.ToBase64String(pb.GetBytes(32)) };
            };
            string[] pin = hash(Pin), pw = hash(Password);
            // The record carries Iter = 1000, so the secret left unchanged must still be checked
            // at that count after the other secret is rehashed.
            Creds.Save("_lock-test", "RENSAVIA app lock (hashes only)", new JavaScriptSerializer().Serialize(
                new { Version = 1, Iter = 1000, PinSalt = pin[0], PinHash = pin[1], PwSalt = pw[0], PwHash = pw[1] }));

            // Changing only the PIN rewrites the record. The password check after it proves that
            // the old password hash and its count survived.
            AppLock.ChangePin("529174");
            Assert.Equal(AppLock.Result.Ok, AppLock.VerifyPassword(Password));
            AppLock.ChangePassword("Tidal$9x");
            // After both changes, each new secret verifies.
            Assert.Equal(AppLock.Result.Ok, AppLock.VerifyPin("529174"));
            Assert.Equal(AppLock.Result.Ok, AppLock.VerifyPassword("Tidal$9x"));
        }

        [Fact]
        public void PinAndPasswordRulesRefuseWhatTheySay()
        {
            // A null PIN, five digits, a letter among the digits and seven digits all get the same
            // message.
            foreach (var pin in new[] { null, "12345", "12a456", "1234567" })
                Assert.Equal("The PIN must be exactly 6 digits.", AppLock.CheckPin(pin));
            Assert.Equal("Pick a PIN that isn't one repeated digit.", AppLock.CheckPin("777777"));
            // Sequences count in both directions and wrap around, 9 to 0 in 890123 and 0 to 9 in
            // 109876.
            foreach (var pin in new[] { "123456", "890123", "109876", "654321" })
                Assert.Equal("Pick a PIN that isn't a simple sequence like 123456.", AppLock.CheckPin(pin));
            Assert.Null(AppLock.CheckPin(Pin));

            // Each password breaks exactly one rule, so each message shows which rule is tested.
            // "Harbor 7" shows that a space does not count as a symbol.
            Assert.Equal("The password needs at least 6 characters.", AppLock.CheckPassword("Ab1!"));
            Assert.Equal("The password needs an uppercase letter.", AppLock.CheckPassword("harbor#7"));
            Assert.Equal("The password needs a digit.", AppLock.CheckPassword("Harbor#x"));
            Assert.Equal("The password needs a symbol, like ! ? # @.", AppLock.CheckPassword("Harbor 7"));
            Assert.Null(AppLock.CheckPassword(Password));
        }
    }
}
