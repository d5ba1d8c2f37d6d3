// SQL Server stand-in: listens on 127.0.0.1 (port: setting SQLSERVER_PORT, default 1433) and serves
// the part of TDS that System.Data.SqlClient sends for DbUtil's calls. It runs no SQL of its own:
// each session opens one MariaDB connection (server: setting SQLSERVER_MARIADB, default MariaDB's
// unix socket) with the login's user, password and database, and MariaDB does the work.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
	static class Program
	{
		static void Main()
		{
			int port = int.Parse(Environment.GetEnvironmentVariable("SQLSERVER_PORT") ?? "1433");
			string mariaDb = Environment.GetEnvironmentVariable("SQLSERVER_MARIADB") ?? "/run/mysqld/mysqld.sock";

			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + port + ", MariaDB at " + mariaDb);
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				client.NoDelay = true;
				new Thread(() => new Session(client, mariaDb).Run()) { IsBackground = true }.Start();
			}
		}
	}
}
