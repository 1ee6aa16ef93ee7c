using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Torlatix.FlexiCapture.Authentication.Tests
{
    public class DBManagerTests : IClassFixture<Database>, IDisposable
    {
        private readonly Database database;
        private readonly DBManager manager = new DBManager();

        public DBManagerTests(Database database)
        {
            this.database = database;
            Database.Configure(database.ConnectionString(Database.Password));
            Assert.True(manager.Initialize());
        }

        public void Dispose()
        {
            // Puts the working setting back after tests that rewrite or delete it (null, OLE DB
            // tokens, wrong password, Oracle, closed port).
            Database.Configure(database.ConnectionString(Database.Password));
        }

        [Fact]
        public void CreatesFindsUpdatesAndChangesThePasswordOfAUser()
        {
            // A fresh name is expected to get an id above zero, while an unknown name looks up as
            // 0.
            int id = manager.CreateUser("dave", "first", "dave@example.com");

            Assert.True(id > 0);
            Assert.Equal(id, manager.FindUser("dave"));
            Assert.Equal(0, manager.FindUser("nobody"));
            manager.UpdateUser(id, "dave", "Dave Example", "dave@example.org");
            Assert.Equal("Dave Example", manager.GetUser(id).FullName);
            Assert.Equal("dave@example.org", manager.GetUser("dave").Email);
            Assert.Equal("dave", manager.GetUser("dave").UserName);

            // A wrong old password must leave the single stored hash untouched.
            Assert.False(manager.ChangePassword("dave", "wrong", "second"));
            Assert.Single(Passwords("dave"));
            Assert.True(manager.ChangePassword("dave", "first", "second"));
            // A successful change keeps the old hash too, newest first: after "first" then
            // "second" the list is [hash("second"), hash("first")].
            Assert.Equal(new[] { DBManager.GetPasswordHash("second"), DBManager.GetPasswordHash("first") }, Passwords("dave").Select(p => p.PasswordHash));
        }

        [Fact]
        public void StoresAndListsPermissionRequests()
        {
            manager.CreateUser("erin", "password", "erin@example.com");

            Assert.True(manager.CreatePermissionRequest("erin", "Access to Verification"));
            var request = manager.GetUserRequests("erin").Single();
            Assert.Equal("Access to Verification", request.Text);
            // The request's creation time is expected to be within a minute of now.
            Assert.True((DateTime.Now - request.CreationDate).TotalMinutes < 1);
            Assert.False(request.IsProcessed);
            // carol's request comes from the loaded data and is already processed; an unknown user
            // can neither add nor list requests.
            Assert.True(manager.GetUserRequests("carol").Single().IsProcessed);
            Assert.False(manager.CreatePermissionRequest("nobody", "Anything"));
            Assert.Empty(manager.GetUserRequests("nobody"));
        }

        [Fact]
        public void ListsTheSeededPermissions()
        {
            var permissions = manager.GetUserPermissions("carol");

            // carol's two permissions are expected in load order, and the second has no project or
            // batch type, which is expected as "" rather than null.
            Assert.Equal(new[] { 3, 5 }, permissions.Select(p => p.RoleType));
            Assert.Equal(new[] { "Invoices", "" }, permissions.Select(p => p.ProjectName));
            Assert.Equal(new[] { "Incoming", "" }, permissions.Select(p => p.BatchTypeName));
            Assert.Empty(manager.GetUserPermissions("nobody"));
        }

        [Fact]
        public void TheMembershipProviderValidatesTheCurrentPasswordAndTheResetFlag()
        {
            var provider = new CustomMembershipProvider();

            Assert.True(provider.IsInitialized);
            Assert.True(provider.ValidateUser("carol", "carol-password"));
            Assert.False(provider.ValidateUser("carol", "bob-password"));
            Assert.False(provider.ValidateUser("nobody", "carol-password"));
            Assert.False(provider.UserNeedToResetPassword("carol"));
            // bob's reset flag does not stop his login: ValidateUser still accepts his password.
            Assert.True(provider.UserNeedToResetPassword("bob"));
            Assert.True(provider.ValidateUser("bob", "bob-password"));
        }

        [Fact]
        public void WithoutASettingNothingIsInitialized()
        {
            // Deleting the registry value must leave both DBManager and the provider
            // uninitialized.
            Database.Configure(null);

            Assert.False(new DBManager().Initialize());
            Assert.False(new CustomMembershipProvider().IsInitialized);
        }

        [Fact]
        public void TheSettingLosesItsProviderTokensAndItsPasswordIsDecrypted()
        {
            // The setting is wrapped in OLE DB tokens and carries an encrypted password. The
            // expected ConnectionString has those tokens removed and the plain password restored,
            // and the SQLOLEDB provider is expected to select MsSql.
            Database.Configure("Provider=SQLOLEDB.1;PLSQLRSet=1;" + database.ConnectionString(Encrypt(Database.Password)) + ";NDatatype=1;SPPrmsLOB=1");
            var settings = new DBManager();

            Assert.True(settings.Initialize());
            Assert.Equal(database.ConnectionString(Database.Password), settings.ConnectionString);
            Assert.Equal(DBManager.SupportedSQLType.MsSql, settings.SqlType);
        }

        [Fact]
        public void APlainPasswordIsKeptAndAWrongOneFailsTheLogin()
        {
            Database.Configure(database.ConnectionString("not-encrypted"));
            var settings = new DBManager();

            Assert.False(settings.Initialize());
            Assert.Equal(database.ConnectionString("not-encrypted"), settings.ConnectionString);

            Database.Configure(database.ConnectionString(""));
            settings = new DBManager();

            Assert.False(settings.Initialize());
            Assert.Equal(database.ConnectionString(""), settings.ConnectionString);
        }

        [Fact]
        public void AnOracleProviderSelectsOracle()
        {
            // The Oracle provider and PLSQLRSet are expected to be removed from the string.
            // Initialize is still expected to fail.
            Database.Configure("Provider=OraOLEDB.Oracle;Data Source=FLEXICAPTURE;User ID=fc;Password=secret;PLSQLRSet=1");
            var settings = new DBManager();

            Assert.False(settings.Initialize());
            Assert.Equal(DBManager.SupportedSQLType.Oracle, settings.SqlType);
            Assert.Equal("Data Source=FLEXICAPTURE;User ID=fc;Password=secret", settings.ConnectionString);
        }

        [Fact]
        public void WithTheServerDownInitializeFails()
        {
            // Port 1 on the loopback address is expected to refuse the connection, and Connect
            // Timeout=2 bounds the wait to two seconds.
            Database.Configure("Data Source=127.0.0.1,1;User ID=fc;Password=secret;Connect Timeout=2");

            Assert.False(new DBManager().Initialize());
        }

        private System.Collections.Generic.List<UserPasswordInfo> Passwords(string userName)
        {
            System.Collections.Generic.List<UserPasswordInfo> passwords;
            // Wraps the out parameter so assertions can read the list directly.
            manager.GetUserPasswords(userName, out passwords);
            return passwords;
        }

        /// <summary>
        /// Encrypts as FlexiCapture does for decryptAES: AES with the MD5 of the code's key and a zero IV, in base64.
        /// </summary>
        private static string Encrypt(string text)
        {
            using (var aes = Rijndael.Create())
            using (var md5 = MD5.Create())
            {
                // MD5 gives 16 bytes, so the key is 128-bit. Rijndael.Create defaults to CBC with
                // PKCS7 padding and a 16-byte block.
                var encryptor = aes.CreateEncryptor(md5.ComputeHash(Encoding.UTF8.GetBytes("AES_KEY_PLACEHOLDER")), new byte[16]);
                byte[] data = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }
    }
}
