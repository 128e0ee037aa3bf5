/*
 * Runs the converter executable end to end under mono against throwaway SQLite databases reached
 * through ODBC, then checks its exit code, console output, WgsCvt.out log and the rows it wrote.
 * Each test instance gets its own temporary folder; the constructor writes the ODBC driver file
 * and the default data source there, and Dispose deletes it. Start points ODBCSYSINI and
 * MONO_REGISTRY_PATH at that folder for every child process, sqlite3 included, so the converter
 * sees only the test's data sources and registry. Tests call Domain and Aliases to lay out input
 * before Run, then query results through Sqlite.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace WgsCvt.Tests
{
    /// <summary>
    /// Each test starts bin/WgsCvt.exe with mono, as a user does, in a folder of its own: a fresh
    /// WorkgroupShare database made from the stand-in's schema, IMail's registry keys in mono's
    /// format and aliases files that the test writes. It reads WgsCvt.out and the database back.
    /// </summary>
    public class ConvertAliasesTests : IDisposable
    {
        /// <summary>
        /// Computed once for the class; the root is the first ancestor of the test output folder
        /// that holds a stubs folder.
        /// </summary>
        private static readonly string Root = FindRoot(AppContext.BaseDirectory);
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, and xUnit builds a new instance per
        /// test, so no two tests share a folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "wgscvt-" + Guid.NewGuid().ToString("N"));

        public ConvertAliasesTests()
        {
            Directory.CreateDirectory(dir);
            // Defines the driver name Access; every data source that Dsn writes refers to it by
            // that name.
            File.WriteAllText(Path.Combine(dir, "odbcinst.ini"),
                "[Access]\nDriver = " + Path.Combine(Root, "stubs", "wgsdb", "libaccessodbc.so") + "\n");
            // Data source used when no /dsn option is given, as DsnOptionUsesThatDataSource shows
            // by finding contacts only in other.db.
            Dsn("WorkgroupShare", "wgs.db");
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private static string FindRoot(string path)
        {
            // TrimEnd drops the trailing separator so GetDirectoryName yields the parent:
            // "/r/tests/bin/" becomes "/r/tests/bin", then "/r/tests".
            return Directory.Exists(Path.Combine(path, "stubs")) ? path : FindRoot(Path.GetDirectoryName(path.TrimEnd('/')));
        }

        private void Dsn(string name, string database)
        {
            // Appends, so each call adds one more section; Database is an absolute path inside the
            // test folder.
            File.AppendAllText(Path.Combine(dir, "odbc.ini"),
                string.Format("[{0}]\nDriver = Access\nDatabase = {1}\n", name, Path.Combine(dir, database)));
            // Loads the schema into the new file, which sqlite3 creates on first use.
            Sqlite(database, File.ReadAllText(Path.Combine(Root, "stubs", "wgsdb", "schema.sql")));
        }

        private string Sqlite(string database, string sql)
        {
            // The SQL goes in on standard input. The default list mode joins columns with | and
            // rows with newlines, and Trim drops the final newline, so a count compares equal to
            // "1".
            return Start("sqlite3", "-batch " + Path.Combine(dir, database), sql).Out.Trim();
        }

        /// <summary>An IMail domain key whose TopDir is the test's folder of that name, with the name/value pairs given.</summary>
        private void Domain(string name, params string[] values)
        {
            // mono keeps each registry key as a folder holding values.xml, so this path is the
            // domain's key under LocalMachine.
            string key = Path.Combine(dir, "registry", "LocalMachine", "software", "priveren", "imail", "domains", name);
            StringBuilder xml = new StringBuilder("<values>\n");
            xml.AppendFormat("<value name=\"TopDir\" type=\"string\">{0}</value>\n", Path.Combine(dir, name));
            // values must come as name, value pairs; an odd count reads past the end at values[i +
            // 1] and throws.
            for (int i = 0; i < values.Length; i += 2)
            {
                xml.AppendFormat("<value name=\"{0}\" type=\"string\">{1}</value>\n", values[i], values[i + 1]);
            }
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), xml.Append("</values>\n").ToString());
        }

        private void Aliases(string userDir, params string[] lines)
        {
            Directory.CreateDirectory(Path.Combine(dir, userDir));
            // userDir is relative to the test folder, e.g. "example.com/users/alice"; each line is
            // one alias entry.
            File.WriteAllLines(Path.Combine(dir, userDir, "aliases.txt"), lines);
        }

        private (int Code, string Out, string Log) Run(params string[] args)
        {
            // Arguments are joined with single spaces and no quoting. The empty input closes
            // standard input at once.
            var run = Start("mono", Path.Combine(Root, "bin", "WgsCvt.exe") + " " + string.Join(" ", args), "");
            string log = Path.Combine(dir, "WgsCvt.out");
            // An absent log gives an empty string, so Contains assertions fail instead of the read
            // throwing.
            return (run.Code, run.Out, File.Exists(log) ? File.ReadAllText(log) : "");
        }

        private (int Code, string Out) Start(string program, string args, string input)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, args)
            {
                WorkingDirectory = dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            info.Environment["ODBCSYSINI"] = dir;
            info.Environment["MONO_REGISTRY_PATH"] = Path.Combine(dir, "registry");
            // Standard input is closed before reading and output is read to the end before
            // WaitForExit, so the child never waits on input or on a full output pipe.
            using (Process process = Process.Start(info))
            {
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        [Fact]
        public void UsageListsTheOptionsAndAnUnknownOptionIsRefused()
        {
            var usage = Run("/?");
            Assert.Equal(0, usage.Code);
            Assert.Contains("/noconvert - do not convert contacts", usage.Out);

            var unknown = Run("/bogus");
            Assert.NotEqual(0, unknown.Code);
            Assert.Contains("Invalid option - /bogus", unknown.Out);
        }

        [Fact]
        public void NoConvertFixesTheUsersTableAndStops()
        {
            // A user flagged 0 beforehand; /noconvert sets the flag to -1 and adds no contacts,
            // although an aliases file exists.
            Sqlite("wgs.db", "insert into Users (Name, LoginName, WorkgroupShareUser) values ('old', 'old@example.com', 0);");
            Domain("example.com");
            Aliases("example.com/users/alice", "<dave@example.net>");

            var run = Run("/noconvert");

            Assert.Equal(0, run.Code);
            Assert.Contains("Fixing Users table... done.", run.Log);
            Assert.Equal("old@example.com|-1", Sqlite("wgs.db", "select LoginName, WorkgroupShareUser from Users;"));
            Assert.Equal("0", Sqlite("wgs.db", "select count(*) from Contacts;"));
        }

        [Fact]
        public void UpdateAddsLastItemUpdateOnceAndLeavesAnUpdatedDatabaseAlone()
        {
            Assert.Contains("contacts database updated.", Run("/update", "/noconvert").Log);
            Assert.Equal("1", Sqlite("wgs.db", "select count(*) from pragma_table_info('Folders') where name = 'LastItemUpdate';"));

            var again = Run("/update", "/noconvert");
            Assert.Equal(0, again.Code);
            Assert.Contains("database already updated.", again.Log);
        }

        [Fact]
        public void ConvertAddsEveryAliasFormOnceAndFindsTheFolderAgain()
        {
            Domain("example.com");
            // One line per form: quoted name, bare angle address, bare address, bracketed list
            // name, quoted name with several addresses, and a non-ASCII name.
            Aliases("example.com/users/alice", "\"Carol Smith\" <carol@example.org>", "<dave@example.net>", "erin@example.org",
                "[Team] <frank@example.org>,<grace@example.org>", "\"Friends\" <heidi@example.net>,<ivan@example.net>",
                "\"Zoë\" <zoe@example.fr>");
            // bob has a folder but no aliases file, and is still processed.
            Directory.CreateDirectory(Path.Combine(dir, "example.com", "users", "bob"));
            // alice's contacts in her Contacts folder with their Email-1 address, in insertion
            // order. List members appear with the bare address as both FileAs and Address.
            string contacts = "select group_concat(FileAs || ' ' || Address, ', ') from (select C.FileAs, E.Address " +
                "from Contacts C join EmailAddresses E on E.OwnerID = C.ID and E.Name = 'Email-1' and E.OwnerTable = 'Contacts' " +
                "join Folders F on F.ID = C.Folder and F.Name = 'Contacts' join Users U on U.ID = F.Owner and U.LoginName = 'alice@example.com' " +
                "where C.MessageClass = 'IPM.Contact' order by C.ID);";
            string lists = "select L.Name || ': ' || group_concat(R.Address, ', ') from Contacts L join Recipients R on R.OwnerID = L.ID " +
                "where L.MessageClass = 'IPM.DistList' and L.DistList = -1 group by L.ID order by L.ID;";
            // Zoë's ë is UTF-8 bytes C3 AB, both at or above 0x7f, so Q encoding writes =C3=AB
            // inside =?utf-8?Q?...?=.
            string expected = "Carol Smith <carol@example.org>, dave@example.net <dave@example.net>, erin@example.org <erin@example.org>, " +
                "frank@example.org frank@example.org, grace@example.org grace@example.org, " +
                "heidi@example.net heidi@example.net, ivan@example.net ivan@example.net, =?utf-8?Q?Zo=C3=AB?= <zoe@example.fr>";

            var run = Run("/update");

            Assert.Equal(0, run.Code);
            Assert.Contains("Processing user bob...", run.Log);
            Assert.Equal(expected, Sqlite("wgs.db", contacts));
            Assert.Equal("Team: frank@example.org, grace@example.org\nFriends: heidi@example.net, ivan@example.net", Sqlite("wgs.db", lists));
            Assert.Equal("1", Sqlite("wgs.db", "select count(*) from Folders where LastItemUpdate is not null;"));

            // The second run must find the existing folder and entries rather than add them; /sql
            // makes it log each statement.
            var again = Run("/sql");

            Assert.Contains("[SQL] select top 1 [ID] from Folders where Owner = 1", again.Log);
            Assert.Contains("Email address <carol@example.org> already exists", again.Log);
            Assert.Contains("Distribution list Team already exists", again.Log);
            Assert.Equal(expected, Sqlite("wgs.db", contacts));
            // 1 folder; 10 contacts are the 8 above plus the Team and Friends lists; 4 recipients
            // are 2 lists of 2.
            Assert.Equal("1|10|4", Sqlite("wgs.db", "select (select count(*) from Folders), (select count(*) from Contacts), (select count(*) from Recipients);"));
        }

        [Fact]
        public void TestOptionListsTheAliasesAndChangesNothing()
        {
            Sqlite("wgs.db", "insert into Users (Name, LoginName, WorkgroupShareUser) values ('old', 'old@example.com', 0);");
            Domain("example.com");
            Aliases("example.com/users/alice", "\"Carol\" <carol@example.org>", "[Team] <frank@example.org>,<grace@example.org>");

            var run = Run("/test");

            Assert.Contains("Email address Carol - <carol@example.org>", run.Log);
            Assert.Contains("Distribution list Team - <frank@example.org>,<grace@example.org>", run.Log);
            // One Users row shows alice was not added, the old user keeps flag 0, and no folders
            // or contacts exist.
            Assert.Equal("old@example.com|0|0|0", Sqlite("wgs.db", "select LoginName, WorkgroupShareUser, " +
                "(select count(*) from Folders), (select count(*) from Contacts) from Users;"));
        }

        [Fact]
        public void CompatConvertsA20DatabaseWithoutLastItemUpdate()
        {
            Domain("example.com");
            Aliases("example.com/users/alice", "<dave@example.net>", "[Team] <frank@example.org>,<grace@example.org>");

            // Without /update the Folders table has no LastItemUpdate column.
            var run = Run("/compat");

            Assert.DoesNotContain("Error", run.Log);
            // dave, frank, grace and the Team list make 4, and the join requires each to sit in an
            // existing folder.
            Assert.Equal("4", Sqlite("wgs.db", "select count(*) from Contacts C join Folders F on F.ID = C.Folder;"));
        }

        [Fact]
        public void UseTopDirTakesUserFoldersFromTheDomainFolder()
        {
            Domain("example.com");
            // The aliases file lies directly in the domain folder, with no users level.
            Aliases("example.com/alice", "<dave@example.net>");

            Run("/update", "/usetopdir");

            Assert.Equal("alice@example.com|1", Sqlite("wgs.db", "select LoginName, (select count(*) from Contacts) from Users;"));
        }

        [Fact]
        public void DsnOptionUsesThatDataSource()
        {
            Dsn("Other", "other.db");
            Domain("example.com");
            Aliases("example.com/users/alice", "<dave@example.net>");

            Assert.Equal(0, Run("/dsn=Other", "/update").Code);

            Assert.Equal("1", Sqlite("other.db", "select count(*) from Contacts;"));
            Assert.Equal("0", Sqlite("wgs.db", "select count(*) from Contacts;"));
        }

        [Fact]
        public void ExternalUserDatabaseTranslatesFoldersAndSkipsUnknownOnes()
        {
            Dsn("IMailUsers", "users.db");
            // users.db maps user IDs to folders: example.com's setting names no table and is
            // expected to find example_com, while example.org's third field names people.
            Sqlite("users.db", string.Format("create table example_com (USERID varchar(50), USERDIR varchar(255)); " +
                "create table people (USERID varchar(50), USERDIR varchar(255)); " +
                "insert into example_com values ('alice', '{0}'); insert into people values ('bob', '{1}');",
                Path.Combine(dir, "example.com", "users", "a1"), Path.Combine(dir, "example.org", "users", "b1")));
            Domain("example.com", "AuthDatabaseDLL", "SQLUsers.dll*IMailUsers");
            Domain("example.org", "AuthDatabaseDLL", "SQLUsers.dll*IMailUsers*people");
            Aliases("example.com/users/a1", "<dave@example.net>");
            Aliases("example.com/users/ghost", "<erin@example.org>");
            Aliases("example.org/users/b1", "<frank@example.org>");

            var run = Run("/update");

            // ghost has no row, so its alias is skipped; logins come from USERID plus the domain,
            // not folder names.
            Assert.Contains("User ghost not found, skipping", run.Log);
            Assert.Equal("alice@example.com\nbob@example.org", Sqlite("wgs.db", "select LoginName from Users order by LoginName;"));
            Assert.Equal("2", Sqlite("wgs.db", "select count(*) from Contacts;"));
        }

        [Fact]
        public void ErrorsAreReportedAndTheRunGoesOn()
        {
            // An unknown data source ends the run with exit code 1 and an Error line.
            var missing = Run("/dsn=Missing");
            Assert.Equal(1, missing.Code);
            Assert.Contains("Error: ", missing.Log);

            Assert.Contains("Info: Unable to open IMail domains key", Run("/update").Log);

            Domain("example.com");
            // alias.example.com has an Official value and must not appear in the log;
            // gone.example.com's TopDir folder is never created.
            Domain("alias.example.com", "Official", "example.com");
            Domain("gone.example.com");
            // The malformed first entry is logged as an error, and the second is still converted,
            // giving one contact.
            Aliases("example.com/users/alice", "[Broken <x@example.org>", "<dave@example.net>");

            var run = Run();

            Assert.Equal(0, run.Code);
            Assert.Contains("Warning: top directory for domain gone.example.com does not exist", run.Log);
            Assert.DoesNotContain("alias.example.com", run.Log);
            Assert.Contains("Error: unable to process alias entry - [Broken <x@example.org>", run.Log);
            Assert.Equal("1", Sqlite("wgs.db", "select count(*) from Contacts;"));
        }
    }
}
