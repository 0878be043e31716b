// Stand-in for SQL Server, which can't be had here. It speaks TDS as far as
// System.Data.SqlClient uses it (prelogin without encryption or MARS, login, SQL batches,
// sp_executesql, transactions, bulk copy) and hands the SQL to SQLite, keeping davp and
// davp_archive as two databases in the data folder named on its command line. A new folder gets
// the schema (davp.sql, beside this program); further .sql files named after the folder run at
// every start.
//
//     mono SqlServerStub.exe DATA_FOLDER [more.sql ...] [--port 1433]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs.SqlServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            List<string> rest = new List<string>(args);
            int port = 1433;
            int portAt = rest.IndexOf("--port");
            if (portAt >= 0)
            {
                port = int.Parse(rest[portAt + 1]);
                rest.RemoveRange(portAt, 2);
            }
            if (rest.Count == 0)
            {
                Console.Error.WriteLine("usage: SqlServerStub.exe DATA_FOLDER [more.sql ...] [--port 1433]");
                Environment.Exit(2);
            }

            string folder = Path.GetFullPath(rest[0]);
            bool created = !File.Exists(Path.Combine(folder, "davp.db"));
            Directory.CreateDirectory(folder);
            using (Database db = new Database(folder))
            {
                if (created)
                    db.RunScript(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "davp.sql")));
                foreach (string script in rest.GetRange(1, rest.Count - 1))
                    db.RunScript(File.ReadAllText(script));
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + port + ", data in " + folder);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Thread session = new Thread(() =>
                {
                    using (client)
                        new Session(client.GetStream(), folder).Run();
                });
                session.IsBackground = true;
                session.Start();
            }
        }
    }
}
