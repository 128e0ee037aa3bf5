/*
 * Imports per-user address aliases from a mail server's domain folders into the contact and
 * distribution-list tables of an ODBC database, and can first patch that database's schema. Main
 * parses switches into static flags, then may fix the Users table and alter the Contacts and
 * Folders tables. After that, processDomains walks each domain registry subkey, each user
 * directory in it and each line of that user's alias file. Each alias line is parsed into a name
 * and addresses and handed to addEmailAddress or addDistributionList, which write inside a
 * transaction. Those writers depend on static state set earlier: the open connection, plus the
 * user id, contacts folder id and folder name that setUserInformation fills in lazily.
 */
using System;
using System.Text;
using System.Data.Odbc;
using Microsoft.Win32;
using System.IO;
using Hunny.Mime;
using Hunny.Base;

namespace Priveren.Web.Utility
{
    /// <summary>
    /// Holds all state in static fields, so the per-user fields are overwritten as processDomains
    /// moves from one user to the next.
    /// </summary>
    internal class ConvertAliases
    {
        #region Static Data

        /// <summary>
        /// Set by /test: alias entries are only logged and no user, folder or contact rows are read
        /// or written for them. processDomains still opens the connection, and Main skips the Users
        /// fix.
        /// </summary>
        private static bool test;
        /// <summary>
        /// Set by /sql: _sql writes a readable copy of each statement to the log.
        /// </summary>
        private static bool sql;
        /// <summary>
        /// Set by /update: Main runs updateDatabase before converting and stops with exit code 1 if
        /// it fails.
        /// </summary>
        private static bool update;
        /// <summary>
        /// Set by /compat: folder statements leave out the Folders.LastItemUpdate column, for
        /// databases where updateDatabase has not added it.
        /// </summary>
        private static bool compat;
        /// <summary>
        /// Set by /noconvert: Main returns after the database steps without calling processDomains.
        /// </summary>
        private static bool noConvert;
        /// <summary>
        /// Set by /usetopdir: user directories are read straight from a domain's TopDir instead of
        /// its users subfolder.
        /// </summary>
        private static bool useTopDir;

        /// <summary>
        /// ODBC connection string. /dsn= replaces the part after 'DSN=' with the text that follows
        /// the 5-character switch prefix.
        /// </summary>
        private static string ConnectionString = "DSN=WorkgroupShare";
        /// <summary>
        /// Path under HKEY_LOCAL_MACHINE whose subkey names are the domains. Each subkey holds
        /// TopDir and the optional Official and AuthDatabaseDLL values that processDomains reads.
        /// </summary>
        private static string IMailDomainsKey = "SOFTWARE\\Priveren\\IMail\\Domains";
        /// <summary>
        /// File name looked up in every user directory; processAliases handles its line formats.
        /// </summary>
        private static string AliasesFileName = "aliases.txt";

        /// <summary>
        /// Shared by every database method. processDomains, updateDatabase and fixUsersTable each
        /// open a fresh connection, assign it here and close it in their finally blocks, so the add
        /// methods only work while processDomains is running.
        /// </summary>
        private static OdbcConnection connection;

        /// <summary>
        /// Log writer that Main opens on WgsCvt.out in the working directory. Both message
        /// overloads write through it, so it must be set before any method that logs is called.
        /// </summary>
        private static StreamWriter sw = null;

        /// <summary>
        /// Users.ID of the current user. 0 means not yet looked up; processDomains resets it to 0
        /// before each user, so the first non-test entry triggers setUserInformation.
        /// </summary>
        private static int userId;
        /// <summary>
        /// ID of the current user's contacts folder, used as the Folder value of every inserted
        /// contact or list.
        /// </summary>
        private static int folderId;
        /// <summary>
        /// Name read back from that folder's row. It is stored as OwnerTable in EmailAddresses and
        /// Recipients rows and compared with Folders.Name in the duplicate check.
        /// </summary>
        private static string folderName;

        #endregion

        #region Private Static Methods

        /// <summary>
        /// Clears every switch before parsing, so only flags given on this command line take
        /// effect.
        /// </summary>
        private static void initialize()
        {
            test = false;
            sql = false;
            update = false;
            compat = false;
            noConvert = false;
            useTopDir = false;
        }

        /// <summary>
        /// Handles each argument in order, comparing it against whole switch strings, and accepts
        /// both '/' and '-' prefixes. Help ends the process with code 0 and an unknown switch ends
        /// it with -1, both before the log is opened. Example: '-dsn=Mail' sets ConnectionString to
        /// 'DSN=Mail'.
        /// </summary>
        private static void parseCommandLine(string[] args)
        {
            foreach (string arg in args)
            {
                if (arg.StartsWith("/dsn=") || arg.StartsWith("-dsn="))
                {
                    ConnectionString = "DSN=" + arg.Substring(5);
                }
                else if (arg.CompareTo("/silent") == 0 || arg.CompareTo("-silent") == 0)
                {
                }
                else if (arg.CompareTo("/test") == 0 || arg.CompareTo("-test") == 0)
                {
                    test = true;
                }
                else if (arg.CompareTo("/sql") == 0 || arg.CompareTo("-sql") == 0)
                {
                    sql = true;
                }
                else if (arg.CompareTo("/update") == 0 || arg.CompareTo("-update") == 0)
                {
                    update = true;
                }
                else if (arg.CompareTo("/compat") == 0 || arg.CompareTo("-compat") == 0)
                {
                    compat = true;
                }
                else if (arg.CompareTo("/noconvert") == 0 || arg.CompareTo("-noconvert") == 0)
                {
                    noConvert = true;
                }
                else if (arg.CompareTo("/usetopdir") == 0 || arg.CompareTo("-usetopdir") == 0)
                {
                    useTopDir = true;
                }
                else if (arg.CompareTo("/?") == 0 || arg.CompareTo("-?") == 0 || arg.CompareTo("?") == 0)
                {
                    // Usage and invalid-option text go to the console, because sw is not opened
                    // until after parsing.
                    Console.WriteLine("Usage: WGSCVT [options]");
                    Console.WriteLine("    /dsn=<datasource> - configure datasource name (dsn) to use");
                    Console.WriteLine("    /silent - do not display console messages");
                    Console.WriteLine("    /test - do not update WorkgroupShare database");
                    Console.WriteLine("    /sql - output sql to console");
                    Console.WriteLine("    /update - update database to version 2.1");
                    Console.WriteLine("    /compat - run convert in version 2.0 compatibility mode");
                    Console.WriteLine("    /noconvert - do not convert contacts");
                    Console.WriteLine("    /usetopdir - use domain top directory for users");
                    Console.WriteLine("    /? - display this message");
                    Environment.Exit(0);
                }
                else
                {
                    Console.WriteLine("Invalid option - {0}", arg);
                    Environment.Exit(-1);
                }
            }
        }

        /// <summary>
        /// Both overloads write only to sw; nothing is echoed to the console.
        /// </summary>
        private static void message(string value)
        {
            sw.WriteLine(value);
        }

        private static void message(string format, params object[] arg)
        {
            sw.WriteLine(format, arg);
        }

        /// <summary>
        /// The text passed here is only written to the log, never executed. The commands that run
        /// use ? placeholders whose values are bound separately.
        /// </summary>
        private static void _sql(string value)
        {
            if (sql)
            {
                message("[SQL] {0}", value);
            }
        }

        private static string getAliasesPath(string directory)
        {
            return Path.Combine(directory, AliasesFileName);
        }

        private static void setUserInformation(string domain, string user)
        {
            string loginName = string.Format("{0}@{1}", user, domain);

            using (OdbcCommand cmd = new OdbcCommand())
            {
                cmd.Connection = connection;

                cmd.CommandText = "select [ID] from Users where LoginName = ?";
                _sql(string.Format("select [ID] from Users where LoginName = '{0}'", loginName));
                // OdbcCommand binds parameters by position, not by name, so the order of
                // AddWithValue calls must match the order of the ? marks; the names are only
                // labels.
                cmd.Parameters.AddWithValue("LoginName", loginName);
                object o = cmd.ExecuteScalar();
                // ExecuteScalar gives null when no row matches, which sends control to the insert
                // branch.
                if (o != null)
                {
                    userId = (int)o;
                }
                else
                {
                    // insert record
                    cmd.CommandText = "insert into Users ([Name], LoginName, WorkgroupShareUser) values (?, ?, -1)";
                    _sql(string.Format("insert into Users ([Name], LoginName, WorkgroupShareUser) values ('{0}', '{1}', -1)", user, loginName));
                    // Clears the value bound for the lookup, since the insert needs two values in
                    // a different order.
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("Name", user);
                    cmd.Parameters.AddWithValue("LoginName", loginName);
                    cmd.ExecuteNonQuery();

                    // get inserted id
                    cmd.CommandText = "select [ID] from Users where [Name] = ? and LoginName = ? and WorkgroupShareUser = -1";
                    _sql(string.Format("select [ID] from Users where [Name] = '{0}' and LoginName = '{1}' and WorkgroupShareUser = -1", user, loginName));
                    userId = (int)cmd.ExecuteScalar();
                }

                // get contacts folder id
                cmd.CommandText = "select count(*) from Folders where Owner = ? and ItemTable = 'Contacts'";
                _sql(string.Format("select count(*) from Folders where Owner = {0} and ItemTable = 'Contacts'", userId));
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("Owner", userId);
                // A count is taken first so an existing folder is reused; a folder is created only
                // when the user owns no Contacts folder at all.
                if ((int)cmd.ExecuteScalar() > 0)
                {
                    // When several folders match, the first one by name wins.
                    cmd.CommandText = "select top 1 [ID] from Folders where Owner = ? and ItemTable = 'Contacts' and SystemFolder = -1 and Parent = 0 order by [Name]";
                    _sql(string.Format("select top 1 [ID] from Folders where Owner = {0} and ItemTable = 'Contacts' and SystemFolder = -1 and Parent = 0 order by [Name]", userId));
                    folderId = (int)cmd.ExecuteScalar();
                }
                else
                {
                    // The compat statement leaves out LastItemUpdate, the column that
                    // updateDatabase adds.
                    if (!compat)
                    {
                        cmd.CommandText = "insert into Folders ([Name], Owner, ItemTable, SystemFolder, LastItemUpdate) values ('Contacts', ?, 'Contacts', -1, Now())";
                        _sql(string.Format("insert into Folders ([Name], Owner, ItemTable, SystemFolder, LastItemUpdate) values ('Contacts', {0}, 'Contacts', -1, Now())", userId));
                    }
                    else
                    {
                        cmd.CommandText = "insert into Folders ([Name], Owner, ItemTable, SystemFolder) values ('Contacts', ?, 'Contacts', -1)";
                        _sql(string.Format("insert into Folders ([Name], Owner, ItemTable, SystemFolder) values ('Contacts', {0}, 'Contacts', -1)", userId));
                    }

                    // The insert and the following select reuse the Owner value bound before the
                    // count query, since each has a single ? for userId.
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "select [ID] from Folders where [Name] = 'Contacts' and Owner = ? and ItemTable = 'Contacts' and SystemFolder = -1";
                    _sql(string.Format("select [ID] from Folders where [Name] = 'Contacts' and Owner = {0} and ItemTable = 'Contacts' and SystemFolder = -1", userId));
                    folderId = (int)cmd.ExecuteScalar();
                }

                // get contacts folder name
                cmd.CommandText = "select [Name] from Folders where [ID] = ?";
                _sql(string.Format("select [Name] from Folders where [ID] = {0}", folderId));
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("ID", folderId);
                folderName = (string)cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Check for any non ascii chars in name.
        /// If no non ascii chars found, returns original word.
        /// If non ascii chars found, encodes words using RFC1342.
        /// </summary>
        private static string EncodeWord(string sWord)
        {
            // An empty name is returned as is, with no encoding.
            if (sWord.Length == 0)
            {
                return sWord;
            }

            bool bFound = false; // non ascii

            int i;
            char c;
            for (i = 0; i < sWord.Length; i++)
            {
                c = sWord[i];
                // Flags control characters below 0x20 and anything above 0x7f; 0x7f itself counts
                // as ASCII. Example: 'Zoë' holds 0xEB and is encoded, while 'Joe' comes back
                // unchanged.
                if ((c < 0x20) || (c > 0x7f))
                {
                    // non ascii
                    bFound = true;
                    break;
                }
            }

            if (!bFound)
            {
                return sWord;
            }

            // encode chunk
            EncodedWord ecWord = new EncodedWord();
            // Builds a MIME encoded word with UTF-8 text and Q encoding. addEmailAddress expects
            // the result to start with '=?utf-8?Q?' and end with '?='.
            ecWord.Charset = "utf-8";
            ecWord.DecodedText = new ByteString(sWord, "utf-8");
            ecWord.EncodingType = 'Q';
            ecWord.Assemble();

            return ecWord.ToString();
        }

        /// <summary>
        /// Adds a contact with one 'Email-1' address to the current user's contacts folder, unless
        /// the same encoded name and address already exist there; setUserInformation must have run
        /// first. The name is encoded and, when longer than 255 characters, cut down. The contact
        /// row, its address row and the folder timestamp are then written in one transaction.
        /// </summary>
        private static void addEmailAddress(String name, String emailAddress)
        {
            using (OdbcCommand cmd = new OdbcCommand())
            {
                // encode name
                string fileAs = EncodeWord(name);
                // An encoded name over 255 characters is rebuilt from the 10-character prefix
                // onward, copying whole units until the next unit plus the 2-character '?=' suffix
                // would pass 255.
                if (fileAs.Length > 255)
                {
                    // s has the prefix
                    String s = "=?utf-8?Q?";
                    // si indexes fileAs and also equals s.Length, because every step appends
                    // exactly as many characters as si advances.
                    int si = s.Length;
                    char c;
                    while (true)
                    {
                        c = fileAs[si];
                        // '=' either starts the closing '?=', which ends the copy, or a
                        // three-character '=XX' escape, which is copied whole so it is never
                        // split.
                        if (c == '=')
                        {
                            if ((fileAs[si + 1] == '?'))
                            {
                                break;
                            }

                            // Example: with si at 251, an escape gives 251+3+2=256 > 255, so
                            // copying stops and s ends at 253 characters once '?=' is added.
                            if (si + 3 + 2 > 255)
                            {
                                break;
                            }

                            s += fileAs.Substring(si, 3);
                            si += 3;
                            continue;
                        }

                        // A plain character is copied only while si+1+2 stays within 255, so the
                        // result is at most 255 characters long.
                        if (si + 1 + 2 > 255)
                        {
                            break;
                        }

                        s += c;
                        si++;
                    }

                    s += "?=";

                    fileAs = s;
                }


                cmd.Connection = connection;

                // The duplicate test joins each contact to its 'Email-1' row through OwnerID, and
                // through OwnerTable matching the contact's folder name. It looks only at plain
                // contacts, not lists.
                cmd.CommandText = "select distinct 1 " +
                    "from Contacts C, EmailAddresses E " +
                    "where Owner = ? and Folder = ? and FileAs = ? and DistList = 0 and Messageclass = 'IPM.Contact' and " +
                    "E.[Name] = 'Email-1' and OwnerTable = (select [Name] from Folders where [ID] = C.Folder) and E.OwnerID = C.[ID] and " +
                    "Address = ?";
                _sql(string.Format("select distinct 1 " +
                    "from Contacts C, EmailAddresses E " +
                    "where Owner = {0} and Folder = {1} and FileAs = '{2}' and DistList = 0 and Messageclass = 'IPM.Contact' and " +
                    "E.[Name] = 'Email-1' and OwnerTable = (select [Name] from Folders where [ID] = C.Folder) and E.OwnerID = C.[ID] and " +
                    "Address = '{3}'", userId, folderId, name, emailAddress));
                cmd.Parameters.AddWithValue("Owner", userId);
                cmd.Parameters.AddWithValue("Folder", folderId);
                cmd.Parameters.AddWithValue("FileAs", fileAs);
                cmd.Parameters.AddWithValue("Address", emailAddress);
                Object o = cmd.ExecuteScalar();

                // A null result means no duplicate, so the insert path runs; otherwise only a log
                // line is written.
                if (o == null)
                {
                    // The transaction is attached to cmd so every following statement, the reads
                    // included, runs inside it.
                    OdbcTransaction transact = connection.BeginTransaction();
                    cmd.Transaction = transact;

                    try
                    {
                        // prep first name
                        string firstName = null;
                        // firstName repeats the truncation for the FirstName column. A fileAs of
                        // at most 255 characters is used unchanged, and a longer one that does not
                        // begin with '=?' is cut to 255 characters.
                        if (fileAs.Length <= 255)
                        {
                            firstName = fileAs;
                        }
                        else if (fileAs.IndexOf("=?", 0) != 0)
                        {
                            firstName = fileAs.Substring(0, 255);
                        }
                        else
                        {
                            String s = "=?utf-8?Q?";
                            int si = s.Length;
                            char c;
                            while (true)
                            {
                                c = fileAs[si];
                                if (c == '=')
                                {
                                    if ((fileAs[si + 1] == '?'))
                                    {
                                        break;
                                    }

                                    if (si + 3 + 2 > 255)
                                    {
                                        break;
                                    }

                                    s += fileAs.Substring(si, 3);
                                    si += 3;
                                    continue;
                                }

                                if (si + 1 + 2 > 255)
                                {
                                    break;
                                }

                                s += c;
                                si++;
                            }

                            s += "?=";

                            firstName = s;
                        }


                        // add to contacts
                        cmd.CommandText = "insert into Contacts ([Name], Owner, Folder, Created, Modified, FileAs, DistList, " +
                            "FirstName, LastName, MessageClass) values (?, ?, ?, Now(), Now(), ?, 0, ?, null, 'IPM.Contact')";
                        _sql(string.Format("insert into Contacts ([Name], Owner, Folder, Created, Modified, FileAs, DistList, " +
                            "FirstName, LastName, MessageClass) values ('{0}', {1}, {2}, Now(), Now(), '{3}', 0, '{4}', null, 'IPM.Contact')", name, userId, folderId, name, firstName));
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("Name", fileAs);
                        cmd.Parameters.AddWithValue("Owner", userId);
                        cmd.Parameters.AddWithValue("Folder", folderId);
                        cmd.Parameters.AddWithValue("FileAs", fileAs);
                        cmd.Parameters.AddWithValue("FirstName", firstName);
                        cmd.ExecuteNonQuery();

                        // The new ID is found by selecting rows with the inserted values and
                        // keeping the largest ID when several rows match.
                        int recordId = -1;
                        cmd.CommandText = "select [ID] from Contacts where [Name] = ? and Owner = ? and Folder = ? and FileAs = ? and DistList = 0 and FirstName = ? and MessageClass = 'IPM.Contact'";
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("Name", fileAs);
                        cmd.Parameters.AddWithValue("Owner", userId);
                        cmd.Parameters.AddWithValue("Folder", folderId);
                        cmd.Parameters.AddWithValue("FileAs", fileAs);
                        cmd.Parameters.AddWithValue("FirstName", firstName);
                        OdbcDataReader reader = cmd.ExecuteReader(System.Data.CommandBehavior.SingleResult);
                        while (reader.Read())
                        {
                            int id = reader.GetInt32(reader.GetOrdinal("ID"));
                            if (recordId < id)
                                recordId = id;
                        }
                        reader.Close();

                        // If no row matches, the insert could not be read back, so the transaction
                        // is undone and the entry is dropped without an error.
                        if (recordId == -1)
                        {
                            transact.Rollback();
                            return;
                        }

                        // add email address
                        cmd.CommandText = "insert into EmailAddresses ([Name], OwnerTable, OwnerID, Address) values ('Email-1', ?, ?, ?)";
                        _sql(string.Format("insert into EmailAddresses ([Name], OwnerTable, OwnerID, Address) values ('Email-1', '{0}', {1}, '{2}')", folderName, recordId, emailAddress));
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("OwnerTable", folderName);
                        cmd.Parameters.AddWithValue("OwnerID", recordId);
                        cmd.Parameters.AddWithValue("Address", emailAddress);
                        cmd.ExecuteNonQuery();

                        // update folder last update
                        if (!compat)
                        {
                            cmd.CommandText = "update Folders set LastItemUpdate = Now() where [ID] = ?";
                            _sql(string.Format("update Folders set LastItemUpdate = Now() where [ID] = {0}", folderId));
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("ID", folderId);
                            cmd.ExecuteNonQuery();
                        }

                        transact.Commit();
                    }
                    catch (Exception ex)
                    {
                        // Undoes everything written for this entry, then rethrows so
                        // processAliases logs the failure and goes on to the next line.
                        transact.Rollback();
                        throw ex;
                    }
                }
                else
                {
                    message("Email address {0} already exists", emailAddress);
                }
            }
        }

        /// <summary>
        /// Handles entries already shaped as '"name" &lt;address&gt;'; processAliases builds that
        /// shape for '&lt;address&gt;' lines and bare lines. The user is looked up on the first
        /// entry that reaches the database.
        /// </summary>
        private static void processEmailAddress(string domain, string user, string address)
        {
            if (!test && userId == 0)
            {
                message("Retrieving user information from database...");
                setUserInformation(domain, user);
            }

            // parse name and email email address
            int addrIndex = address.IndexOf('"', 1);
            string name = address.Substring(1, addrIndex - 1).Trim();
            string emailAddress = address.Substring(addrIndex + 2).Trim();

            // make sure email length is <= 255
            if (emailAddress.Length <= 255)
            {
                if (name.Length == 0)
                {
                    name = emailAddress.Substring(1, emailAddress.Length - 2);
                }

                if (!test)
                {
                    // add email address
                    message("Adding email address {0} - {1} to database...", name, emailAddress);
                    addEmailAddress(name, emailAddress);
                }
                else
                {
                    // write email address
                    message("Email address {0} - {1}", name, emailAddress);
                }
            }
        }

        /// <summary>
        /// Parses a line that begins with a quote and ignores it if there is no closing quote. A
        /// comma after the name makes it a distribution list named by the quoted text, used only
        /// when that name is not empty. Otherwise it is one address, handled as in
        /// processEmailAddress.
        /// </summary>
        private static void processEmailAddressEx(string domain, string user, string entry)
        {
            if (!test && userId == 0)
            {
                message("Retrieving user information from database...");
                setUserInformation(domain, user);
            }

            // parse name and email email address
            int addrIndex = entry.IndexOf('"', 1);
            if (addrIndex != -1)
            {
                string name = entry.Substring(1, addrIndex - 1).Trim();
                string emailAddress = entry.Substring(addrIndex + 2).Trim();

                if (emailAddress.IndexOf(',') != -1)
                {
                    // process as distribution list
                    if (name.Length > 0)
                    {
                        if (!test)
                        {
                            // add email address
                            message("Adding email addresses {0} - {1} to database...", name, emailAddress);
                            addDistributionList(name, emailAddress);
                        }
                        else
                        {
                            // write email address
                            message("Adding email address {0} - {1}", name, emailAddress);
                        }
                    }
                }
                else
                {
                    // process as regular email address
                    if (emailAddress.Length < 256)
                    {
                        if (name.Length == 0)
                        {
                            name = emailAddress.Substring(1, emailAddress.Length - 2);
                        }

                        if (!test)
                        {
                            // add email address
                            message("Adding email address {0} - {1} to database...", name, emailAddress);
                            addEmailAddress(name, emailAddress);
                        }
                        else
                        {
                            // write email address
                            message("Email address {0} - {1}", name, emailAddress);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Creates a distribution list in the current contacts folder unless a list of that name
        /// already exists there. It then adds a Recipients row for each member, and a contact with
        /// an 'Email-1' address when the member's count allows it. All writes share one
        /// transaction, so an exception or an unexpected count rolls back the whole list. Each
        /// comma-separated member is expected to carry one wrapping character at each end, such as
        /// angle brackets.
        /// </summary>
        private static void addDistributionList(String name, String emailAddresses)
        {
            using (OdbcCommand cmd = new OdbcCommand())
            {
                cmd.Connection = connection;

                cmd.CommandText = "select distinct 1 " +
                    "from Contacts C " +
                    "where Owner = ? and Folder = ? and Name = ? and DistList = -1 and Messageclass = 'IPM.DistList'";
                _sql(string.Format("select distinct 1 " +
                    "from Contacts C " +
                    "where Owner = {0} and Folder = {1} and Name = '{2}' and DistList = -1 and Messageclass = 'IPM.DistList'", userId, folderId, name));
                cmd.Parameters.AddWithValue("Owner", userId);
                cmd.Parameters.AddWithValue("Folder", folderId);
                cmd.Parameters.AddWithValue("Name", name);
                Object o = cmd.ExecuteScalar();

                if (o == null)
                {
                    OdbcTransaction transact = connection.BeginTransaction();
                    cmd.Transaction = transact;

                    try
                    {
                        // create list
                        cmd.CommandText = "insert into Contacts ([Name], Owner, Folder, Created, Modified, DistList, MessageClass) values (?, ?, ?, Now(), Now(), -1, 'IPM.DistList')";
                        _sql(string.Format("insert into Contacts ([Name], Owner, Folder, Created, Modified, DistList, MessageClass) values ('{0}', {1}, {2}, Now(), Now(), -1, 'IPM.DistList')", name, userId, folderId));
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("Name", name);
                        cmd.Parameters.AddWithValue("Owner", userId);
                        cmd.Parameters.AddWithValue("Folder", folderId);
                        cmd.ExecuteNonQuery();

                        // retrieve list id
                        cmd.CommandText = "select [ID] from Contacts where [Name] = ? and Owner = ? and Folder = ? and DistList = -1 and MessageClass = 'IPM.DistList'";
                        _sql(string.Format("select [ID] from Contacts where [Name] = '{0}' and Owner = {1} and Folder = {2} and DistList = -1 and MessageClass = 'IPM.DistList'", name, userId, folderId));
                        // The list ID is read back by matching the inserted values; the existence
                        // check above found no list of that name before the insert.
                        int listId = (int)cmd.ExecuteScalar();

                        // iterate thru email addresses
                        string[] addrs = emailAddresses.Split(new char[] { ',' });
                        foreach(string addr in addrs)
                        {
                            // big enough for email address?
                            if (addr.Length <= 255)
                            {
                                // add recipient
                                String nameAddr = addr.Substring(1, addr.Length - 2);
                                cmd.CommandText = "insert into Recipients (Created, Modified, [Name], Address, OwnerTable, OwnerID) values (Now(), Now(), ?, ?, ?, ?)";
                                _sql(string.Format("insert into Recipients (Created, Modified, [Name], Address, OwnerTable, OwnerID) values (Now(), Now(), '{0}','{1}', '{2}', {3})", nameAddr, nameAddr, folderName, listId));
                                cmd.Parameters.Clear();
                                cmd.Parameters.AddWithValue("Name", nameAddr);
                                cmd.Parameters.AddWithValue("Address", nameAddr);
                                cmd.Parameters.AddWithValue("OwnerTable", folderName);
                                cmd.Parameters.AddWithValue("OwnerID", listId);
                                cmd.ExecuteNonQuery();

                                // check if recipient already exists
                                cmd.CommandText = "select count (*) from EmailAddresses  where Address = ? or Address = ?";
                                _sql(string.Format("select count (*) from EmailAddresses  where Address = '{0}' or Address = '{1}'", addr, nameAddr));
                                cmd.Parameters.Clear();
                                cmd.Parameters.AddWithValue("Address", addr);
                                cmd.Parameters.AddWithValue("Address2", nameAddr);

                                int cnt = (int)cmd.ExecuteScalar();
                                // A count of 0 or 2 creates a contact for the member, and 1 leaves
                                // it as it is. Any other count rolls back the whole list and
                                // returns.
                                if ((cnt == 0) || (cnt == 2))
                                {
                                    // add recipient
                                    cmd.CommandText = "insert into Contacts ([Name], Owner, Folder, Created, Modified, FileAs, DistList, " +
                                        "FirstName, LastName, MessageClass) values (?, ?, ?, Now(), Now(), ?, 0, ?, null, 'IPM.Contact')";
                                    _sql(string.Format("insert into Contacts ([Name], Owner, Folder, Created, Modified, FileAs, DistList, " +
                                        "FirstName, LastName, MessageClass) values ('{0}', {1}, {2}, Now(), Now(), '{3}', 0, '{4}', null, 'IPM.Contact')", nameAddr, userId, folderId, nameAddr, nameAddr));
                                    cmd.Parameters.Clear();
                                    cmd.Parameters.AddWithValue("Name", nameAddr);
                                    cmd.Parameters.AddWithValue("Owner", userId);
                                    cmd.Parameters.AddWithValue("Folder", folderId);
                                    cmd.Parameters.AddWithValue("FileAs", nameAddr);
                                    cmd.Parameters.AddWithValue("FirstName", nameAddr);
                                    cmd.ExecuteNonQuery();

                                    // get contact
                                    int recordId = -1;
                                    cmd.CommandText = "select [ID] from Contacts where [Name] = ? and Owner = ? and Folder = ? and FileAs = ? and DistList = 0 and FirstName = ? and MessageClass = 'IPM.Contact'";
                                    cmd.Parameters.Clear();
                                    cmd.Parameters.AddWithValue("Name", nameAddr);
                                    cmd.Parameters.AddWithValue("Owner", userId);
                                    cmd.Parameters.AddWithValue("Folder", folderId);
                                    cmd.Parameters.AddWithValue("FileAs", nameAddr);
                                    cmd.Parameters.AddWithValue("FirstName", nameAddr);
                                    OdbcDataReader reader = cmd.ExecuteReader(System.Data.CommandBehavior.SingleResult);
                                    while (reader.Read())
                                    {
                                        int id = reader.GetInt32(reader.GetOrdinal("ID"));
                                        if (recordId < id)
                                            recordId = id;
                                    }
                                    reader.Close();

                                    // As in addEmailAddress, a new contact that cannot be read
                                    // back undoes the whole list.
                                    if (recordId == -1)
                                    {
                                        transact.Rollback();
                                        return;
                                    }

                                    // add email address
                                    cmd.CommandText = "insert into EmailAddresses ([Name], OwnerTable, OwnerID, Address) values ('Email-1', ?, ?, ?)";
                                    _sql(string.Format("insert into EmailAddresses ([Name], OwnerTable, OwnerID, Address) values ('Email-1', '{0}', {1}, '{2}')", folderName, listId, nameAddr));
                                    cmd.Parameters.Clear();
                                    cmd.Parameters.AddWithValue("OwnerTable", folderName);
                                    cmd.Parameters.AddWithValue("OwnerID", recordId);
                                    cmd.Parameters.AddWithValue("Address", nameAddr);
                                    cmd.ExecuteNonQuery();
                                }
                                else if (cnt != 1)
                                {
                                    // error
                                    transact.Rollback();
                                    return;
                                }
                            }
                        }
                        
                        // update folder last update
                        if (!compat)
                        {
                            // The timestamp update and commit run once, after all members have
                            // been added.
                            cmd.CommandText = "update Folders set LastItemUpdate = Now() where [ID] = ?";
                            _sql(string.Format("update Folders set LastItemUpdate = Now() where [ID] = {0}", folderId));
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("ID", folderId);
                            cmd.ExecuteNonQuery();
                        }

                        transact.Commit();
                    }
                    catch (Exception ex)
                    {
                        transact.Rollback();
                        throw ex;
                    }
                }
                else
                {
                    message("Distribution list {0} already exists", name);
                }
            }
        }

        private static void processDistributionList(string domain, string user, string list)
        {
            if (!test && userId == 0)
            {
                message("Retrieving user information from database...");
                setUserInformation(domain, user);
            }

            // parse name and email addresses
            int distIndex = list.IndexOf(']', 1);
            string name = list.Substring(1, distIndex - 1).Trim();
            string emailAddresses = list.Substring(distIndex + 2).Trim();

            if (!test)
            {
                // add distribution list
                message("Adding distibution list {0} - {1} to database...", name, emailAddresses);
                addDistributionList(name, emailAddresses);
            }
            else
            {
                // write distribution list
                message("Distribution list {0} - {1}", name, emailAddresses);
            }
        }

        /// <summary>
        /// Reads the user's aliases file line by line with Encoding.Default and routes each line by
        /// its first character; a missing file is skipped quietly. Each line has its own try block,
        /// so a failing entry is logged and the rest still run.
        /// </summary>
        private static void processAliases(string domain, string directory, string user)
        {
            message("Checking for email addresses...");
            string path = getAliasesPath(directory);
            if (File.Exists(path))
            {
                message("Processing email addresses...");
                using (StreamReader sr = new StreamReader(path, Encoding.Default))
                {
                    String entry;
                    while ((entry = sr.ReadLine()) != null)
                    {
                        try
                        {
                            if (entry.StartsWith("\""))
                            {
                                // starts with a quote
                                processEmailAddressEx(domain, user, entry);
                            }
                            else if (entry.StartsWith("["))
                            {
                                // distribution list
                                processDistributionList(domain, user, entry);
                            }
                            else if (entry.StartsWith("<"))
                            {
                                // no name part, extrapolate name
                                StringBuilder sb = new StringBuilder();
                                sb.Append('"');
                                sb.Append(entry.Substring(1, entry.Length - 2));
                                sb.Append('"');
                                sb.Append(' ');
                                sb.Append(entry);
                                entry = sb.ToString();
                                processEmailAddress(domain, user, entry);
                            }
                            else
                            {
                                entry = entry.Trim();
                                if (entry.Length > 0)
                                {
                                    StringBuilder sb = new StringBuilder();
                                    sb.Append('"');
                                    sb.Append(entry);
                                    sb.Append('"');
                                    sb.Append(' ');
                                    sb.Append('<');
                                    sb.Append(entry);
                                    sb.Append('>');
                                    entry = sb.ToString();
                                    processEmailAddress(domain, user, entry);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            message("Error: unable to process alias entry - {0}", entry);
                            message(" {0}", ex.Message);
                        }

                        // no need to yield, just don't process too fast and cause IO errors
                        System.Threading.Thread.Sleep(0);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the conversion and returns the exit code: 1 when opening the database connection
        /// fails or an error escapes the inner handlers, else 0. Errors in the registry walk are
        /// logged and swallowed. Each domain subkey has its own try block, so one bad domain does
        /// not stop the others.
        /// </summary>
        private static int processDomains()
        {
            connection = null;

            try
            {
                // open connection to config database
                connection = new OdbcConnection(ConnectionString);
                connection.Open();

                message("Converting contacts...");

                message("Opening the IMAIL domain database...");

                RegistryKey domainsKey =  null;

                try
                {
                    domainsKey = Registry.LocalMachine.OpenSubKey(IMailDomainsKey);

                    if (domainsKey != null)
                    {
                        message("Retrieving domain names...");
                        string[] domains = domainsKey.GetSubKeyNames();

                        message("Verifying domains...");

                        foreach (string domainName in domains)
                        {
                            RegistryKey domainKey = null;
                            try
                            {
                                domainKey = domainsKey.OpenSubKey(domainName);

                                if (domainKey != null)
                                {
                                    // Domains that carry an Official value are skipped; only
                                    // domains without one and with a TopDir are processed.
                                    if (domainKey.GetValue("Official") == null)
                                    {
                                        string topDir;
                                        if ((topDir = (string)domainKey.GetValue("TopDir")) != null)
                                        {
                                            message("Processing domain {0}...", domainName);
                                            if (Directory.Exists(topDir))
                                            {
                                                /////////////////////////////////////////////////////////////////////////////
                                                // check for external database - don't depend just on checking for a directory name as some external databases support running off of IMail.dir - check for dll value
                                                message("Checking for external database...");

                                                bool externalDatabaseFound = false;
                                                string externalDSN = string.Empty;
                                                string externalTableName = string.Empty;

                                                object authDatabaseDLL;
                                                // AuthDatabaseDLL holds '*'-separated parts. A first
                                                // '*' at position 0, or none at all, means no
                                                // external database.
                                                if ((authDatabaseDLL = domainKey.GetValue("AuthDatabaseDLL")) != null)
                                                {
                                                    string dbDLL = (string)authDatabaseDLL;
                                                    int first, second;

                                                    first = dbDLL.IndexOf('*');
                                                    if (first > 0)
                                                    {
                                                        second = dbDLL.IndexOf('*', first + 1);
                                                        // Example: 'x.dll*Mail' gives DSN 'Mail' and, for
                                                        // domain 'example.com', table 'example_com';
                                                        // 'x.dll*Mail*People' gives DSN 'Mail' and table
                                                        // 'People'.
                                                        if (second == -1)
                                                        {
                                                            externalDSN = dbDLL.Substring(first + 1);	// the * delimited portion after SQLUsers.dll is the DSN for the external database
                                                            externalTableName = domainName.Replace('.', '_');
                                                        }
                                                        else
                                                        {
                                                            externalDSN = dbDLL.Substring(first + 1, second - (first + 1));
                                                            externalTableName = dbDLL.Substring(second + 1);
                                                        }

                                                        externalDatabaseFound = true;
                                                    }
                                                }

                                                OdbcConnection extConnection = null;
                                                if (externalDatabaseFound)
                                                {
                                                    message("External database found: DSN={0}, table '{1}'", externalDSN, externalTableName);

                                                    message("Opening external database...");
                                                    // If the external connection fails, it is closed and
                                                    // the exception goes to the per-domain catch, which
                                                    // logs it and moves on to the next domain.
                                                    try
                                                    {
                                                        extConnection = new OdbcConnection("DSN=" + externalDSN);
                                                        extConnection.Open();
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        if (extConnection != null)
                                                        {
                                                            extConnection.Close();
                                                        }

                                                        throw ex;
                                                    }
                                                }
                                                else
                                                {
                                                    message("No external database found");
                                                }
                                                /////////////////////////////////////////////////////////////////////////////


                                                message("Retrieving domain users...");
                                                message("Path: {0}", useTopDir ? topDir : Path.Combine(topDir, "users"));
                                                // Every subdirectory counts as a user, and its
                                                // folder name is the default user name.
                                                string[] dirs = useTopDir ? Directory.GetDirectories(topDir) : Directory.GetDirectories(Path.Combine(topDir, "users"));

                                                message("{0} user(s) (folder(s)) found", dirs.Length);

                                                message("Verifying users...");

                                                // iterate thru user directories
                                                foreach (string userDir in dirs)
                                                {
                                                    string user = Path.GetFileName(userDir);

                                                    message("User {0} verified", user);

                                                    /////////////////////////////////////////////////////////////////////////////
                                                    // convert directory to imail user id
                                                    if (externalDatabaseFound)
                                                    {
                                                        message("Retrieving user id from external database...");

                                                        // Maps a user directory to the stored user ID by its
                                                        // full path, and skips users with no row. The table
                                                        // name is written into the SQL text because
                                                        // identifiers cannot be bound as parameters.
                                                        using (OdbcCommand cmd = new OdbcCommand())
                                                        {
                                                            cmd.Connection = extConnection;

                                                            string query = string.Format("select USERID from {0} where USERDIR = ?",
                                                                externalTableName);
                                                            cmd.CommandText = query;
                                                            cmd.Parameters.AddWithValue("USERDIR", userDir);
                                                            OdbcDataReader reader = cmd.ExecuteReader(System.Data.CommandBehavior.SingleResult);

                                                            if (reader.Read())
                                                            {
                                                                String prev = user;
                                                                user = reader.GetString(reader.GetOrdinal("USERID"));
                                                             
                                                                // The translation is logged only when the names
                                                                // differ ignoring case.
                                                                if (String.Compare(user, prev, true) != 0)
                                                                message(">>>Translated {0} to {1}", prev, user);
                                                            }
                                                            else
                                                            {
                                                                // no user found- skip
                                                                message("User {0} not found, skipping", user);
                                                                continue;
                                                            }

                                                            reader.Close();
                                                        }

                                                    }
                                                    /////////////////////////////////////////////////////////////////////////////

                                                    message("Processing user {0}...", user);

                                                    // Makes setUserInformation run again for this user
                                                    // on its first database-bound entry, so IDs from the
                                                    // previous user are not reused.
                                                    userId = 0;	// reset user id

                                                    processAliases(domainName, userDir, user);
                                                }

                                                if (externalDatabaseFound)
                                                {
                                                    if (extConnection != null)
                                                    {
                                                        extConnection.Close();
                                                    }
                                                }

                                            }
                                            else
                                            {
                                                message("Warning: top directory for domain {0} does not exist", domainName);
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                message("Error: {0}", ex.Message);
                            }
                            finally
                            {
                                if (domainKey != null)
                                {
                                    domainKey.Close();
                                }
                            }
                        }
                    }
                    else
                    {
                        message("Info: Unable to open IMail domains key");
                    }
                }
                catch (Exception ex)
                {
                    message("Error: {0}", ex.Message);
                }
                finally
                {
                    if (domainsKey != null)
                    {
                        domainsKey.Close();
                    }
                }

                
                message("done.");
            }
            catch (Exception ex)
            {
                message("Error: {0}", ex.Message);
                return 1;
            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                }
            }

            return 0;
        }

        #endregion

        #region Database Update

        /// <summary>
        /// Widens the Contacts name columns and adds Folders.LastItemUpdate, in order, through one
        /// command. Returns 0 on success and 1 on any failure, which Main turns into its exit code.
        /// </summary>
        private static int updateDatabase()
        {
            connection = null;

            try
            {
                // open connection to config database
                connection = new OdbcConnection(ConnectionString);
                connection.Open();
 
                message("Updating contacts database...");
                using (OdbcCommand cmd = new OdbcCommand())
                {
                    cmd.Connection = connection;

                    string[] sqlUpdate = 
                    new string[]
                    {
                        "alter table Contacts alter column Title varchar(255)",
                        "alter table Contacts alter column FirstName varchar(255)",
                        "alter table Contacts alter column MiddleName varchar(255)",
                        "alter table Contacts alter column LastName varchar(255)",
                        "alter table Contacts alter column Suffix varchar(255)",
                        "alter table Folders add LastItemUpdate datetime null"
                    };

                    try
                    {
                        foreach (string sql in sqlUpdate)
                        {
                            cmd.CommandText = sql;
                            _sql(sql);
                            cmd.ExecuteNonQuery();
                        }

                        message("contacts database updated.");
                    }
                    catch (Exception ex)
                    {
                        // A failure that mentions LastItemUpdate and 'already exists' counts as an
                        // already updated database; that column is added last, so the earlier
                        // alters have run by then. Any other failure goes to the outer catch,
                        // which returns 1.
                        if (ex.Message.IndexOf("LastItemUpdate") > 0)
                        {
                            if (ex.Message.IndexOf("already exists") > 0)
                            {
                                // compatibility mode, just inform and continue
                                message("database already updated.");
                            }
                            else
                            {
                                throw ex;
                            }
                        }
                        else
                        {
                            throw ex;
                        }
                    }
                }

                message("done.");
            }
            catch (Exception ex)
            {
                message("Error: {0}", ex.Message);
                return 1;
            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                }
            }
            
            return 0;
        }

        /// <summary>
        /// Sets the Users flag column from 0 to -1 on every such row, the value that
        /// setUserInformation writes and searches for. Returns false after logging any failure,
        /// true otherwise.
        /// </summary>
        private static bool fixUsersTable()
        {
            connection = null;

            try
            {
                // open connection to config database
                connection = new OdbcConnection(ConnectionString);
                connection.Open();

                // Written without a newline so that ' done.' finishes the same log line.
                sw.Write("Fixing Users table...");

                using (OdbcCommand cmd = new OdbcCommand())
                {
                    cmd.Connection = connection;

                    // 2.0 accidentally uses zero instead of negative one
                    string sql = "update Users set WorkgroupShareUser = -1 where WorkgroupShareUser = 0";
                    try
                    {
                        cmd.CommandText = sql;
                        _sql(sql);
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }

                message(" done.");
            }
            catch (Exception ex)
            {
                message("Error: {0}", ex.Message);
                return false;
            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                }
            }

            return true;
        }

        #endregion


        /// <summary>
        /// Resets and parses the switches, opens the log, fixes Users unless in test mode, applies
        /// the schema update if asked, then converts unless /noconvert is set. The return value is
        /// the process exit code.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            initialize();

            parseCommandLine(args);

            try {
            // The log is created before any database step, since every step writes to it; an
            // existing file is overwritten.
            sw = new System.IO.StreamWriter("WgsCvt.out");
            }
            catch
            {
                if (sw != null)
                    sw.Close();
            }

            // update database
            if (!test)
                fixUsersTable();
            if (update)
            { 
                // A failed schema update stops the run with 1 before any conversion.
                if (updateDatabase() != 0)
                {
                    sw.Close();
                    return 1;
                }
            }

            if (noConvert)
            {
                sw.Close();
                return 0;
            }

            // The 0 or 1 returned by processDomains becomes the exit code.
            int cr = processDomains();
            if (sw != null) {
            sw.Close();
            }
            return cr;

        }
    }
}
