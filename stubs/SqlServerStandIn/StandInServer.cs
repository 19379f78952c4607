// Stand-in for Microsoft SQL Server (which cannot run on these machines); not part of the library.
// Listens on 127.0.0.1 only, one thread and one SQLite connection per client connection, all on one SQLite file.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// 一个可在进程内启动和停止的 SQL Server 替身：TDS 协议进，SQLite 执行
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        private readonly TcpListener listener;
        private readonly List<Session> sessions = new List<Session>();
        internal readonly ConcurrentDictionary<string, Procedure> Procedures = new ConcurrentDictionary<string, Procedure>(StringComparer.OrdinalIgnoreCase);

        /// <summary>port 为 0 时取一个空闲端口；file 为空时用一个新的临时文件</summary>
        public StandInServer(int port = 0, string file = null)
        {
            File = file ?? Path.Combine(Path.GetTempPath(), "sqlserver-standin-" + Guid.NewGuid().ToString("N") + ".db");
            // Only the loopback address is bound, so unlike a SQL Server set up for TCP, no other
            // machine can connect.
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public string File { get; }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public void Start()
        {
            using (SqliteConnection db = new SqliteConnection("Data Source=" + File))
            {
                db.Open();
                using SqliteCommand cmd = db.CreateCommand();
                cmd.CommandText = "pragma journal_mode=wal";
                cmd.ExecuteNonQuery();
            }
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    Session session = new Session(this, listener.AcceptTcpClient());
                    lock (sessions) sessions.Add(session);
                    new Thread(session.Run) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        internal void Ended(Session session)
        {
            lock (sessions) sessions.Remove(session);
        }

        public void Stop()
        {
            listener.Stop();
            lock (sessions)
            {
                foreach (Session session in sessions.ToArray()) session.Dispose();
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
