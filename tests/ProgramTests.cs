/*
 * Creates a MariaDB database with two tables, runs the program's entry point with console output
 * captured, and checks the printed lines against the server's database list. That list is read
 * directly beforehand, so it includes the new database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.Management.Common;
using MySqlConnector;
using Xunit;

namespace AutoDisconnect.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void MainListsEveryDatabaseFromEveryThreadAndTablesFromItsOwnThreads()
        {
            List<string> databases = new List<string>();
            string connectionString = "Server=/run/mysqld/mysqld.sock;User ID=" + Environment.UserName;
            using (MySqlConnection connection = new MySqlConnection(connectionString))
            {
                connection.Open();
                // Dropping first lets a rerun start from exactly these two tables.
                new MySqlCommand("DROP DATABASE IF EXISTS autodisconnect_test; CREATE DATABASE autodisconnect_test;"
                    + " CREATE TABLE autodisconnect_test.one (id INT); CREATE TABLE autodisconnect_test.two (id INT);",
                    connection).ExecuteNonQuery();
                using (MySqlDataReader reader = new MySqlCommand("SHOW DATABASES", connection).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        databases.Add(reader.GetString(0));
                    }
                }
            }
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // An empty reader makes any read of standard input see end of input at once instead of
            // waiting.
            Console.SetIn(new StringReader(string.Empty));

            typeof(ServerConnection).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });

            string[] lines = output.ToString().Split(Environment.NewLine);
            Assert.Equal(new[] { "3", "False" }, lines[5..7]);
            Assert.Equal("test1", lines[8]);
            HashSet<string> printed = new HashSet<string>(lines);
            for (int thdId = 0; thdId < 200; thdId++)
            {
                Assert.All(databases, name => Assert.Contains(thdId + " " + name, printed));
            }
            Assert.All(databases, name => Assert.Contains("M " + name, printed));
            int index = databases.IndexOf("autodisconnect_test");
            // Table lines are expected only for threads whose id modulo the database count equals
            // the test database's index; with 5 databases at index 2, threads 2, 7, 12 and so on
            // each add two lines.
            List<string> expected = Enumerable.Range(0, 200).Where(thdId => thdId % databases.Count == index)
                .SelectMany(thdId => new[] { " tableone", " tabletwo" }.Select(table => "--autodisconnect_test " + thdId + table))
                .OrderBy(line => line).ToList();
            // Both sides are sorted, so the order in which threads print does not matter.
            Assert.Equal(expected, lines.Where(line => line.StartsWith("--autodisconnect_test ")).OrderBy(line => line));
        }
    }
}
