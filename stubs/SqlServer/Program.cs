// Stand-in for SQL Server (it cannot be had here): listens on 127.0.0.1, speaks just enough TDS 7.4
// for System.Data.SqlClient and runs the helpdesk service's statements on SQLite (Microsoft.Data.Sqlite).
// Loads the schema file (helpdesk.sql) into a new database when it starts.
// Usage: SqlServer [port] [schema.sql]
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Data.Sqlite;
using SqlServer;

int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
string schema = args.Length > 1 ? args[1] : "src/MonitorEmail_PopSmtp/MonitorEmail_PopSmtp/helpdesk.sql";
string db = Path.Combine(Path.GetTempPath(), "helpdesk_" + port + ".db");
// Each start wipes the database; SQL Server would keep its data.
File.Delete(db);
string connstr = "Data Source=" + db;
using (SqliteConnection conn = new SqliteConnection(connstr))
{
    conn.Open();
    foreach (string statement in TSql.Split(TSql.Translate(File.ReadAllText(schema))))
    {
        using SqliteCommand cmd = new SqliteCommand(statement, conn);
        cmd.ExecuteNonQuery();
    }
}
TcpListener listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + port + ", database " + db);
while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    new Thread(() => new Session(client, connstr).Run()) { IsBackground = true }.Start();
}
