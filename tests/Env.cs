/*
 * Test helpers over the state that all tests share: the PostgreSQL database under the Default
 * connection string, the SMS gateway's outbox of JSON lines and the folder that received mails
 * land in, both found under Root. Reset clears all three and seeds AlertConfig; Sql, Column, Sent
 * and Mails read them back as plain strings for assertions. WithSetting runs code under an edited
 * App.config, Listening probes a local port, and StartOfMinute keeps time-based setups within one
 * minute. Because this state is shared, the assembly attribute turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // What the tests share: the database, the gateway's outbox and the mail server's mailbox that tests/run.sh starts.
    static class Env
    {
        /// <summary>
        /// BaseDirectory plus two '..' steps: the folder two levels above the test binaries, where
        /// run/ and stubs/ are looked for.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
        public static readonly string Outbox = Path.Combine(Root, "run", "outbox.jsonl");
        public static readonly string Mailbox = Path.Combine(Root, "run", "mail", "new");

        public static DataTable Sql(string sql, params object[] values)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["Default"].ConnectionString))
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("p" + i, values[i]);
                connection.Open();
                DataTable table = new DataTable();
                using (NpgsqlDataReader reader = command.ExecuteReader())
                    table.Load(reader);
                return table;
            }
        }

        public static string[] Column(string sql)
        {
            // DBNull.ToString() is empty, so a NULL cell comes back as ''.
            return Sql(sql).Rows.Cast<DataRow>().Select(row => row[0].ToString()).ToArray();
        }

        // Empties the tables, the outbox and the mailbox; adds the school's alert settings, stored one character below.
        public static void Reset()
        {
            Sql("TRUNCATE DmpTerminalData, BKPDmpTerminalData, AllDataSub, EmpArriveStatus, PresentAlert, AlertConfig, LogHistory, "
                + "EmpMaster, ShiftMaster, tShiftallocation, Configuration, DeviceMaster, tblScheduleLogs, tmpmonthTrans");
            // The outbox is cut to zero length rather than deleted, so Sent can still read it.
            File.WriteAllText(Outbox, "");
            foreach (string mail in Directory.GetFiles(Mailbox))
                File.Delete(mail);
            // Lowers each character's code by one, e.g. 'b' becomes 'a'.
            Func<string, string> below = text => new string(text.Select(c => (char)(c - 1)).ToArray());
            // The service address given here uses port 8035, the port MessageTests watches when it
            // stops the gateway.
            Sql("INSERT INTO AlertConfig VALUES (1, 10, 'school', @p0, @p1, @p2, @p3, @p4, @p5, @p6, 2525, false)",
                below("smsuser"), below("secret"), below("SCHOOL"), below("http://127.0.0.1:8035/Service.asmx"),
                below("alerts@school.test"), below("mailpass"), below("127.0.0.1"));
        }

        // What the gateway was sent: "sms MobileNo MsgText" or "notification SourceId SourceTypeId NotificationText".
        public static string[] Sent()
        {
            // Each line is one JSON object. Its values, without keys, are joined with spaces in
            // the order the deserialized dictionary yields them.
            return File.ReadAllLines(Outbox).Select(line => new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line))
                .Select(entry => string.Join(" ", entry.Values)).ToArray();
        }

        // Each mail received, as "To | Subject | the attachment's text", ordered by subject.
        public static string[] Mails()
        {
            // The To: value runs to the line end without a trailing \r, and the subject is cut
            // before ' On :'. The attachment is the base64 block after the first blank line that
            // follows 'attachment;', decoded as UTF-8 and trimmed. OrderBy is stable, so mails
            // that share a subject keep the folder's listing order, which is why
            // SendAlert_FollowsAlertFor matches them with Contains.
            return Directory.GetFiles(Mailbox).Select(File.ReadAllText).Select(mail => string.Join(" | ",
                    Regex.Match(mail, "^To: (.*?)\r?$", RegexOptions.Multiline).Groups[1].Value,
                    Regex.Match(mail, "^Subject: (.*?) On :", RegexOptions.Multiline).Groups[1].Value,
                    Encoding.UTF8.GetString(Convert.FromBase64String(Regex.Match(mail, "attachment;.*?\r?\n\r?\n([A-Za-z0-9+/=\r\n]+)").Groups[1].Value)).Trim()))
                .OrderBy(mail => mail.Split('|')[1]).ToArray();
        }

        public static void Setting(string configFile, string key, string value)
        {
            XDocument config = XDocument.Load(configFile);
            // Matches any <add> whose key attribute equals key; Single throws when there is none
            // or more than one, so only an existing key can be set.
            config.Descendants("add").Single(add => (string)add.Attribute("key") == key).SetAttributeValue("value", value);
            config.Save(configFile);
        }

        // Runs action in a domain of its own, whose App.config has key set to value.
        public static void WithSetting(string key, string value, CrossAppDomainDelegate action)
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".config");
            File.Copy(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, file);
            Setting(file, key, value);
            // ConfigurationManager caches configuration per AppDomain, so the changed value is
            // seen only by a new domain given the edited copy as its ConfigurationFile. The action
            // runs there through DoCallBack.
            AppDomain domain = AppDomain.CreateDomain(key, null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = file });
            try
            {
                domain.DoCallBack(action);
            }
            finally
            {
                // Runs even when the action throws, so no domain or temporary file is left behind.
                AppDomain.Unload(domain);
                File.Delete(file);
            }
        }

        public static bool Listening(int port)
        {
            try
            {
                // A refused connection throws SocketException and gives false; any other exception
                // propagates.
                new TcpClient("127.0.0.1", port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        // Waits, if need be, so that a test's alert run falls within the minute in which it was set up.
        public static void StartOfMinute()
        {
            // At second 50 it sleeps (61 - 50) * 1000 = 11000 ms, waking about a second into the
            // next minute. At second 45 or earlier it returns at once, leaving about 14 s or more.
            if (DateTime.Now.Second > 45)
                Thread.Sleep((61 - DateTime.Now.Second) * 1000);
        }
    }
}
