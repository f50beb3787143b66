/*
 * Each test builds a fresh database from Users.sql in its own temp folder with the sqlite3 tool
 * and points a DB at it. xUnit makes a new instance per test, so rows never carry over, and
 * Dispose deletes the folder. Parallel runs are turned off for the assembly because DB.szState is
 * static and ServerTests changes the process's current directory. Both are shared by all tests.
 * The tests check the status strings that register, login, updateUser and connect return.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FC_MOD_Manager_Server.Tests
{
    public class DBTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        private readonly DB db;

        public DBTests()
        {
            db = new DB(MakeDatabase(folder));
        }

        public void Dispose()
        {
            // The delete is recursive, so the database file goes with the folder.
            Directory.Delete(folder, true);
        }

        // Users.sdf made from src/Users.sql in the given folder, as the start command makes it.
        internal static string MakeDatabase(string folder)
        {
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "Users.sdf");
            // sqlite3 creates the file named as its argument and runs the SQL it reads from
            // standard input.
            ProcessStartInfo info = new ProcessStartInfo("sqlite3", path) { UseShellExecute = false, RedirectStandardInput = true };
            using (Process sqlite = Process.Start(info))
            {
                // Users.sql is read from the test output folder rather than the current directory,
                // which ServerTests moves.
                sqlite.StandardInput.Write(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Users.sql")));
                // Closing stdin ends the input so sqlite3 exits. WaitForExit makes sure the file
                // is complete before DB opens it.
                sqlite.StandardInput.Close();
                sqlite.WaitForExit();
            }
            return path;
        }

        internal static NameValueCollection Query(params string[] pairs)
        {
            NameValueCollection query = new NameValueCollection();
            // The arguments alternate name and value: Query("email", "a", "password", "b") gives
            // email=a and password=b.
            for (int i = 0; i < pairs.Length; i += 2)
            {
                query.Add(pairs[i], pairs[i + 1]);
            }
            return query;
        }

        private void RegisterAnn()
        {
            Assert.Equal("OK", db.register(Query("email", "ann@x", "password", "pw", "first_name", "Ann", "last_name", "Lee")));
        }

        [Fact]
        public void RegisterAddsANewEmailOnce()
        {
            // The flag is preset so that reading "INSERT" afterwards proves register wrote it, not
            // an earlier test.
            DB.szState = "LOAD";
            RegisterAnn();
            Assert.Equal("INSERT", DB.szState);
            Assert.Single(db.getDataSet("Registered").Tables["Registered"].Rows);
            // A second register of the same email is refused even with a different password.
            Assert.Equal("ErrorEmailExists", db.register(Query("email", "ann@x", "password", "other")));
            // The key is pass-word, so no password is given, and register fails as a whole.
            Assert.Equal("ErrorFail", db.register(Query("email", "bob@x", "pass-word", "pw")));
        }

        [Fact]
        public void LoginChecksEmailAndPassword()
        {
            RegisterAnn();
            Assert.Equal("OK", db.register(Query("email", "bob@x", "password", "pw")));
            // Login answers "OK:" followed by the first and last name. With no names registered,
            // as for bob, the email follows "OK:" instead.
            Assert.Equal("OK:Ann Lee", db.login(Query("email", "ann@x", "password", "pw")));
            Assert.Equal("OK:bob@x", db.login(Query("email", "bob@x", "password", "pw")));
            Assert.Equal("ErrorWrongEmailOrPassword", db.login(Query("email", "ann@x", "password", "bad")));
            // An unknown email is reported as such, even with an empty password.
            Assert.Equal("ErrorEmailDoesntExists", db.login(Query("email", "eve@x", "password", "pw")));
            Assert.Equal("ErrorEmailDoesntExists", db.login(Query("email", "eve@x", "password", "")));
        }

        [Fact]
        public void UpdateUserChangesTheRowOfAKnownEmail()
        {
            RegisterAnn();
            Assert.Equal("OK", db.updateUser(Query("email", "ann@x", "first_name", "Anna")));
            // UPDATE is the state that makes MainForm's timer reload the grid.
            Assert.Equal("UPDATE", DB.szState);
            Assert.Equal("OK:Anna Lee", db.login(Query("email", "ann@x", "password", "pw")));
            // Updating an email that is not registered gives the general failure, not an
            // email-specific one.
            Assert.Equal("ErrorFail", db.updateUser(Query("email", "eve@x", "first_name", "Eve")));
        }

        [Fact]
        public void ConnectNeedsTheDatabaseFile()
        {
            Assert.Equal("OK", db.connect());
            // A path to a file that does not exist must not connect. The stub's FailIfMissing
            // stops SQLite from creating it.
            Assert.NotEqual("OK", new DB(Path.Combine(folder, "missing.sdf")).connect());
        }
    }
}
