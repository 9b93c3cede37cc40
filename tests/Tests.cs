// The jobs of SMOtest and SMOUtils, on the bases that stubs/postgres.sh makes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Npgsql;
using SMOUtils;
using Xunit;

namespace SMOtest.Tests
{
    public class DataBaseUpdaterTests
    {
        /// <summary>
        /// Loaded once from the ConnectionStrings.txt copied beside the test binaries; tests use
        /// bases[0] and bases[1], so that file needs at least two entries.
        /// </summary>
        private static readonly List<objectDBConnectionInfo> bases = DataBaseUpdater.GetConectionsInfo(Path.Combine(AppContext.BaseDirectory, "ConnectionStrings.txt"));

        private static string NewTable()
        {
            // The "N" format gives 32 lowercase hex digits without dashes, so the name is a valid
            // unquoted identifier and each test works on a table no earlier run made.
            return "t" + Guid.NewGuid().ToString("N");
        }

        private static string WriteTemp(string aText)
        {
            // GetTempFileName creates an empty file under a unique name, which is then
            // overwritten; the file is left in place after the test.
            string path = Path.GetTempFileName();
            File.WriteAllText(path, aText);
            return path;
        }

        private static bool HasTable(objectDBConnectionInfo aBase, string aTable)
        {
            // A connection of its own, apart from the code under test, so a table counts only once
            // that code has committed it.
            var builder = new NpgsqlConnectionStringBuilder { Host = aBase.Server, Database = aBase.Base, Username = aBase.Login, Password = aBase.Password };
            using (var connection = new NpgsqlConnection(builder.ConnectionString))
            using (var command = new NpgsqlCommand("SELECT count(*) FROM pg_tables WHERE tablename = @name", connection))
            {
                connection.Open();
                command.Parameters.AddWithValue("name", aTable);
                // count(*) returns a PostgreSQL bigint, which Npgsql reads as long, hence the
                // cast.
                return (long)command.ExecuteScalar() > 0;
            }
        }

        [Fact]
        public void ProgramRunsTheScriptOnEachBase()
        {
            string table = NewTable();
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add("SMOtest.dll");
            start.ArgumentList.Add(WriteTemp("CREATE TABLE " + table + " (id int);"));
            using (Process process = Process.Start(start))
            {
                // Closing the redirected input gives the child end of stream at once, so no read
                // of it can block the test.
                process.StandardInput.Close();
                // Output is read to the end before WaitForExit so a full pipe cannot stall both
                // processes; one line is expected per base, smotest1 first, each ending in \n.
                Assert.Equal("Скрипт выполнен на базе: smotest1\nСкрипт выполнен на базе: smotest2\n", process.StandardOutput.ReadToEnd());
                process.WaitForExit();
            }
            Assert.All(bases, aBase => Assert.True(HasTable(aBase, table)));
        }

        [Fact]
        public void GetScriptFileContentReadsTheWholeFile()
        {
            // CRLF endings and Cyrillic text must come back unchanged.
            string text = "-- Обновление\r\nSELECT 'таблица';\r\n";
            Assert.Equal(text, DataBaseUpdater.GetScriptFileContent(WriteTemp(text)));
        }

        [Fact]
        public void GetConectionsInfoReadsOneBaseACrlfLine()
        {
            // The blank line yields no entry; the '|' fields fill Server, Base, Login and Password
            // in that order.
            List<objectDBConnectionInfo> infos = DataBaseUpdater.GetConectionsInfo(WriteTemp("s1|b1|l1|p1\r\n\r\ns2|b2|l2|p2\r\n"));
            Assert.Equal(new[] { "s1 b1 l1 p1", "s2 b2 l2 p2" }, infos.Select(aInfo => string.Join(" ", aInfo.Server, aInfo.Base, aInfo.Login, aInfo.Password)));
            // A line of three fields throws rather than being skipped.
            Assert.Throws<IndexOutOfRangeException>(() => DataBaseUpdater.GetConectionsInfo(WriteTemp("s1|b1|l1\r\n")));
        }

        [Fact]
        public void RunScriptOnBaseReportsAndRollsBackAFailedScript()
        {
            string table = NewTable();
            var messages = new List<string>();
            // The GO line splits the script into two batches: the first creates the table, and the
            // second fails on a missing relation.
            DataBaseUpdater.RunScriptOnBase("CREATE TABLE " + table + " (id int);\r\nGO\r\nSELECT * FROM " + table + "_missing;", bases[0], messages.Add);
            // The single message starts with SQLSTATE 42P01 and ends with ';'.
            Assert.Matches("(?s)^42P01: relation \"t\\w+_missing\" does not exist[^;]*;$", Assert.Single(messages));
            // The table from the first batch is gone, so both batches were rolled back together.
            Assert.False(HasTable(bases[0], table));
        }

        [Fact]
        public void RunScriptOnBasesGoesOnPastABaseThatFails()
        {
            string table = NewTable();
            var wrongPassword = new objectDBConnectionInfo { Server = bases[0].Server, Base = bases[0].Base, Login = bases[0].Login, Password = "wrong" };
            var messages = new List<string>();
            DataBaseUpdater.RunScriptOnBases("CREATE TABLE " + table + " (id int);", new List<objectDBConnectionInfo> { wrongPassword, bases[1] }, messages.Add);
            // The failed login on the first base does not stop the second base from being updated.
            Assert.Equal(2, messages.Count);
            Assert.Contains("password authentication failed", messages[0]);
            Assert.Equal("Скрипт выполнен на базе: smotest2", messages[1]);
            Assert.True(HasTable(bases[1], table));
        }
    }
}
