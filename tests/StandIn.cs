using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Framework.Model;
using Framework.SQL;
using SqlServerStandIn;
using Xunit;

// 库的静态状态（连接串、按表名缓存的列、按实体类型的 Map）为全局：测试类不并行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Framework.Tests
{
    /// <summary>整个测试运行共用一个进程内的 SQL Server 替身，用它自己的临时 SQLite 文件</summary>
    public static class StandIn
    {
        /// <summary>
        /// Static initializers run in textual order, so the server is started before
        /// ConnectionString reads its Port; placing this field below ConnectionString would leave
        /// server null there.
        /// </summary>
        private static readonly StandInServer server = Start();

        public static readonly string ConnectionString = "Server=127.0.0.1," + server.Port + ";Database=backend;User Id=sa;Password=any;Encrypt=false";

        private static StandInServer Start()
        {
            StandInServer standIn = new StandInServer();
            standIn.Start();
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => { standIn.Stop(); DeleteFiles(standIn); };
            return standIn;
        }

        /// <summary>删除替身的 SQLite 文件及其 -wal、-shm 文件</summary>
        public static void DeleteFiles(StandInServer standIn)
        {
            // The search pattern is the file name followed by *, so any file in that folder whose
            // name starts with it is deleted.
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(standIn.File), Path.GetFileName(standIn.File) + "*")) File.Delete(file);
        }

        public static int Execute(string sql)
        {
            return SqlHelper.ExecuteNonQuery(ConnectionString, CommandType.Text, sql);
        }

        public static object Scalar(string sql)
        {
            return SqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, sql);
        }

        /// <summary>重建 Item 表并放入五行</summary>
        public static ItemDAL Seed()
        {
            // Dropping and recreating resets the identity, so the five rows always get ids 1 to 5
            // in insert order; row 3 has null Price, Made and Flag and row 4 a null Qty, which the
            // null operators rely on.
            Execute("drop table if exists Item; create table Item (id int identity(1,1) primary key, Name nvarchar(100), Qty int, Price decimal(18,2), Made datetime, Flag bit);" +
                "insert into Item (Name, Qty, Price, Made, Flag) values ('apple', 1, 1.50, '2020-01-01', 1), ('banana', 2, 2.25, '2021-02-02', 0)," +
                " ('cherry', 3, null, null, null), ('date', null, 4.00, '2023-04-04', 1), ('apple pie', 5, 5.75, '2024-05-05', 0)");
            return new ItemDAL();
        }

        public static int[] Ids(IEnumerable<IEntity> entities)
        {
            // Keeps the order of the given entities, so tests can compare ordering as well as
            // membership.
            return entities.Select(e => e.Id.Value).ToArray();
        }
    }

    /// <summary>
    /// The nullable properties mirror the nullable columns that Seed creates, so unset values stay
    /// null.
    /// </summary>
    public class Item : Entity<Item>
    {
        public string Name { get; set; }
        public int? Qty { get; set; }
        public decimal? Price { get; set; }
        public DateTime? Made { get; set; }
        public bool? Flag { get; set; }
    }

    /// <summary>调用者的仓储：受保护的方法经由它调用</summary>
    public class ItemDAL : DAL<Item>
    {
        public ItemDAL(string tableName = "Item", string viewName = null, string connectionString = null) : base(connectionString ?? StandIn.ConnectionString, tableName, viewName) { }

        /// <summary>
        /// Each wrapper forwards to a protected base member, fixing the table name Item or the
        /// stored-procedure command type.
        /// </summary>
        public void SaveAsync(Item item) { Save_Base(item, "Item", isAsync: true); }
        public void Clear(bool useTruncate) { Remove_Base("Item", useTruncate); }
        public IList<Item> FindBySP(string spName, params SqlParameter[] parameters) { return FindBySP_Base(spName, null, parameters); }
        public IList<Item> FindByBase(Query query, string tableOrViewName, string storageName) { return FindBy_Base(query, tableOrViewName, storageName: storageName); }
        public int ExecSP(string spName, params SqlParameter[] parameters) { return ExecSP_Base(spName, parameters); }
        public int AddBySP(Item item, string spName) { return Add_Base(item, spName, CommandType.StoredProcedure); }
        public void SaveBySP(Item item, string spName) { Save_Base(item, spName, CommandType.StoredProcedure); }
        public void RemoveBySP(int id, string spName) { Remove_Base(id, spName, CommandType.StoredProcedure); }
        public List<int> AddBatch(List<Item> items, bool ignoreId) { return Add_Base(items, "Item", ignoreId); }
        public IList<Item> FindBySql(string sql, params SqlParameter[] parameters) { return FindBySQL(sql, parameters); }
        public IList<Item> FindTop(Query query, int count) { return FindBy_Base(query, count, "Item"); }
    }

    public static class QueryExtensions
    {
        /// <summary>加入 And 条件，返回同一个 Query</summary>
        public static Query With(this Query query, params Criterion[] criteria)
        {
            // All criteria go in as one And list, and returning the same query lets calls chain
            // from new Query().
            query.AddAndCriterion(criteria.ToList());
            return query;
        }
    }
}
