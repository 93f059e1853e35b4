/*
 * Stress-tests one shared SMO connection from many threads: 200 workers and the main thread each
 * walk the server's databases, reading names and table lists and calling Disconnect after each
 * read. One lock, door, serializes every use of the shared Server, ServerConnection and results
 * list, so the connection is dropped and used again over and over while threads wait their turn.
 * Main sets the pooling and auto-disconnect options before wrapping the connection in a Server,
 * starts the workers, makes its own pass, then joins every thread before printing the collected
 * lines.
 */
using System;
using System.Linq;

using System.Threading;
using System.Collections;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace AutoDisconnect
{
    class Program
    {
        /// <summary>
        /// Guards conn, server and results; ArrayList is not synchronized, so every Add is made
        /// inside this lock.
        /// </summary>
        private static object door = new object();

        private static ServerConnection conn = null;
        private static Server server = null;

        /// <summary>
        /// With zero, each Thread.Sleep only gives up the rest of the time slice, letting other
        /// threads interleave between locked steps.
        /// </summary>
        private static int SleepTime = 0;

        private static ArrayList results = new ArrayList();

        private static int thdCount = 200;


        private static void WorkProc(object obj)
        {
            int thdId = (int)obj;
            int dbcount = server.Databases.Count;
            for (int indx = 0; indx < dbcount; indx++)
            {
                string name = string.Empty;
                lock (door)
                {
                    name = server.Databases[indx].Name;
                    results.Add(thdId.ToString() + " " + name);
                    // Disconnecting after every read means the next access goes through the
                    // connection again, which is what this loop exercises.
                    conn.Disconnect();
                }
                Thread.Sleep(SleepTime);
                // Each thread lists tables for just one database: thread 105 with 10 databases
                // takes index 5. A zero database count throws here, but the loop never runs then.
                if (indx == thdId % dbcount)
                {
                    lock (door)
                    {
                        foreach (Table tbl in server.Databases[indx].Tables)
                        {
                            name = tbl.Name;
                            results.Add("--" + server.Databases[indx].Name + " " + thdId.ToString()
                                + " table" + name);
                            conn.Disconnect();
                        }
                    }
                }
                Thread.Sleep(SleepTime);
            }
        }

        static void Main(string[] args)
        {
            conn = new ServerConnection();
            conn.ApplicationName = "test1";
            Console.WriteLine(conn.AutoDisconnectMode);
            Console.WriteLine(conn.MinPoolSize);
            Console.WriteLine(conn.MaxPoolSize);
            Console.WriteLine(conn.NonPooledConnection);
            Console.WriteLine(conn.PooledConnectionLifetime);
            
            // These options are set before the Server object wraps this connection; the values
            // printed before and after show the change.
            conn.AutoDisconnectMode = AutoDisconnectMode.DisconnectIfPooled;
            conn.PooledConnectionLifetime = 3;
            conn.MinPoolSize = 3;
            conn.MaxPoolSize = 100;
            conn.NonPooledConnection = false;
            
            Console.WriteLine(conn.PooledConnectionLifetime);
            Console.WriteLine(conn.NonPooledConnection);
            Console.WriteLine(conn.ProcessID);

            server = new Server(conn);

            Thread[] thds = new Thread[thdCount];
            for (int i = 0; i < thds.Length; i++)
            {
                thds[i] = new Thread(new ParameterizedThreadStart(WorkProc));
            }
            int dbcount = server.Databases.Count;
            for (int i = 0; i < thds.Length; i++)
            {
                // The index is boxed here and unboxed in WorkProc as the thread id.
                thds[i].Start(i);
            }
            
            string name = string.Empty;
            for (int i = 0; i < dbcount; i++)
            {
                lock (door)
                {
                    name = server.Databases[i].Name;
                    conn.Disconnect();
                    results.Add("M " + name);
                    Thread.Sleep(SleepTime);
                    // Reading Count makes the table collection load while the lock is still held.
                    _ = server.Databases[i].Tables.Count;
                }
            }

            Console.WriteLine(conn.ApplicationName);
            Console.WriteLine(conn.DatabaseName);
            Console.WriteLine(conn.ServerInstance);

            // Joining first means results is read only after every worker has stopped adding to
            // it.
            foreach (Thread thd in thds)
            {
                thd.Join();
            }

            foreach (string temp in results)
            {
                Console.WriteLine(temp);
            }
            Console.ReadLine();

            // The final disconnect runs between the two ReadLine pauses.
            conn.Disconnect();

            Console.ReadLine();
        }
    }
}
