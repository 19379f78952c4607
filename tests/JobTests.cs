using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Framework.Model;
using Framework.SQL;
using SqlServerStandIn;
using Xunit;
using static Framework.Tests.StandIn;

namespace Framework.Tests
{
    /// <summary>../shared/JOBS.md 的每个任务一个测试</summary>
    public class JobTests
    {
        [Fact]
        public void J01_TestConnect()
        {
            Assert.True(SqlHelper.TestConnect(ConnectionString));
        }

        [Fact]
        public void J02_DirectSql()
        {
            Seed();
            Assert.Equal(2, SqlHelper.ExecuteNonQuery(ConnectionString, CommandType.Text, "update Item set Qty = 7 where Name like 'apple%'"));
            Assert.Equal(2, SqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, "select count(1) from Item where Qty = @q", new SqlParameter("@q", 7)));
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                // Qty != 7 deletes only ids 2 and 3. Id 4 has a null Qty, and comparing null is
                // never true, so it survives and three rows remain.
                Assert.Equal(2, SqlHelper.ExecuteNonQuery(connection, CommandType.Text, "delete from Item where Qty != @q", new SqlParameter("@q", 7)));
                Assert.Equal(3, SqlHelper.ExecuteScalar(connection, CommandType.Text, "select count(1) from Item"));
            }
            List<string> names = new List<string>();
            // Descending id order is why apple pie (id 5) comes before apple (id 1).
            using (SqlDataReader reader = SqlHelper.ExecuteReader(ConnectionString, CommandType.Text, "select Name from Item where Qty = 7 order by id desc"))
            {
                while (reader.Read()) names.Add(reader.GetString(0));
            }
            Assert.Equal(new[] { "apple pie", "apple" }, names);

            // The cache must hand out copies: both reads carry the same names and values but
            // different SqlParameter objects, and an unknown key gives null.
            SqlHelper.CacheParameters("key", new SqlParameter("@a", 1), new SqlParameter("@b", "x"));
            SqlParameter[] first = SqlHelper.GetCachedParameters("key"), second = SqlHelper.GetCachedParameters("key");
            Assert.Equal(new[] { "@a", "@b" }, first.Select(p => p.ParameterName));
            Assert.Equal("x", first[1].Value);
            Assert.NotSame(first[0], second[0]);
            Assert.Null(SqlHelper.GetCachedParameters("missing"));
        }

        [Fact]
        public void J03_Transaction()
        {
            Seed();
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                SqlTransaction rolledBack = connection.BeginTransaction();
                Assert.Equal(5, SqlHelper.ExecuteNonQuery(rolledBack, CommandType.Text, "delete from Item"));
                rolledBack.Rollback();
                // The rollback brings back all five rows deleted inside the transaction.
                Assert.Equal(5, Scalar("select count(1) from Item"));

                SqlTransaction committed = connection.BeginTransaction();
                // Qty below 3 matches ids 1 and 2 only; id 4's null Qty does not compare, so three
                // rows are left after the commit.
                Assert.Equal(2, SqlHelper.ExecuteNonQuery(committed, CommandType.Text, "delete from Item where Qty < @q", new SqlParameter("@q", 3)));
                committed.Commit();
            }
            Assert.Equal(3, Scalar("select count(1) from Item"));
        }

        [Fact]
        public void J04_FireAndForget()
        {
            ItemDAL dal = Seed();
            // With isAsync the call returns -1 at once instead of a row count. The loop below
            // therefore polls, for at most 10 seconds, until ids 4 and 5 have Qty 42 and SaveAsync
            // has renamed id 1.
            Assert.Equal(-1, SqlHelper.ExecuteNonQuery(ConnectionString, CommandType.Text, "update Item set Qty = 42 where id > 3", isAsync: true));
            dal.SaveAsync(new Item { Id = 1, Name = "later" });
            Stopwatch watch = Stopwatch.StartNew();
            while (Convert.ToInt32(Scalar("select count(1) from Item where Qty = 42 or Name = 'later'")) < 3 && watch.ElapsedMilliseconds < 10000)
                Thread.Sleep(50);
            // One Or query checks both background writes together: Qty 42 on ids 4 and 5, and the
            // name later on id 1.
            Query changed = new Query { QueryOperator = Query.Enum_QueryOperator.Or };
            changed.AddOrCriterion(new Criterion("Qty", 42, Criterion.CriteriaOperator.Equal));
            changed.AddOrCriterion(new Criterion("Name", "later", Criterion.CriteriaOperator.Equal));
            Assert.Equal(new[] { 1, 4, 5 }, Ids(dal.FindBy(changed)));
            // Max Pool Size=1 leaves a single connection, so the ExecuteScalar below would wait
            // out the 5-second timeout if the failing update on the missing table Nowhere kept it.
            string onePooled = ConnectionString + ";Max Pool Size=1;Connect Timeout=5"; // 失败的异步语句也归还连接
            SqlHelper.ExecuteNonQuery(onePooled, CommandType.Text, "update Nowhere set x = 1", isAsync: true);
            Assert.Equal(5, SqlHelper.ExecuteScalar(onePooled, CommandType.Text, "select count(1) from Item"));
        }

        [Fact]
        public void J05_ReadWholeTable()
        {
            ItemDAL dal = Seed();
            IList<Item> all = dal.FindAll();
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, Ids(all));
            // Item equality compares values, so this checks that every column of id 2 came back
            // unchanged, the decimal Price and the DateTime Made included.
            Assert.Equal(new Item { Id = 2, Name = "banana", Qty = 2, Price = 2.25m, Made = new DateTime(2021, 2, 2), Flag = false }, all[1]);
            // Reading only id and Name leaves the other properties unset, so Qty is null.
            IList<Item> names = dal.FindAll(new[] { "id", "Name" });
            Assert.Equal("cherry", names[2].Name);
            Assert.Null(names[2].Qty);
            StandIn.Execute("update Item set Name = 'apple' where id = 5");
            // Once id 5 is renamed apple, four distinct names remain; sorting makes the check
            // independent of row order.
            Assert.Equal(new[] { "apple", "banana", "cherry", "date" }, dal.FindAll("Name", distinct: true).Select(i => i.Name).OrderBy(n => n));
            int total = 0;
            Assert.Equal(new[] { 2, 3 }, Ids(dal.FindAll(2, 2, ref total)));
            // The total receives the count of all matching rows, 5 here and 4 distinct names
            // below, not the size of the page.
            Assert.Equal(5, total);
            Assert.Equal(new[] { "banana", "cherry" }, dal.FindAll(3, 2, ref total, "Name", distinct: true).Select(i => i.Name));
            Assert.Equal(4, total);
            // The second server on its own port holds a different Item table. Sums of 11 (1 + 2 +
            // 3 + 5) and 40 show that each DAL kept its own connection string.
            using (StandInServer other = new StandInServer()) // 另一个数据库上的仓储不改变这个仓储的连接
            {
                other.Start();
                string otherDb = "Server=127.0.0.1," + other.Port + ";Database=other;User Id=sa;Password=any;Encrypt=false";
                SqlHelper.ExecuteNonQuery(otherDb, CommandType.Text, "create table Item (id int identity(1,1) primary key, Name nvarchar(100), Qty int); insert into Item (Name, Qty) values ('other', 40)");
                ItemDAL otherDal = new ItemDAL(connectionString: otherDb);
                Assert.Equal(5, dal.Count());
                Assert.Equal(11, dal.Sum(new Query(), "Qty"));
                Assert.Equal(40, otherDal.Sum(new Query(), "Qty"));
                DeleteFiles(other);
            }
        }

        [Fact]
        public void J06_QueryByCriteria()
        {
            ItemDAL dal = Seed();
            // This reads as Qty >= 2 and (Flag true or Price null). Only id 3 passes, since ids 2
            // and 5 have a Price and Flag not true.
            Query query = new Query().With(new Criterion("Qty", 2, Criterion.CriteriaOperator.GreaterOrEqual));
            query.AddOrCriterion(new Criterion("Flag", true, Criterion.CriteriaOperator.Equal));
            query.AddOrCriterion(new Criterion("Price", true, Criterion.CriteriaOperator.EqualNull));
            query.AddOrderByClause(new OrderByClause("Qty", false));
            Assert.Equal(new[] { 3 }, Ids(dal.FindBy(query)));

            // With orderByIDAsc false the Qty >= 1 rows come as 5, 3, 2, 1, because id 4 has no
            // Qty. The paged call yields the second pair, 3 and 2, and the top-2 call yields 5 and
            // 3.
            Query byQty = new Query(orderByIDAsc: false).With(new Criterion("Qty", 1, Criterion.CriteriaOperator.GreaterOrEqual));
            int total = 0;
            Assert.Equal(new[] { 3, 2 }, Ids(dal.FindBy(byQty, 2, 2, ref total)));
            Assert.Equal(4, total);
            Assert.Equal(new[] { 5, 3 }, Ids(dal.FindBy(byQty, 2)));
            Assert.Equal(4, dal.Count(byQty));
            // 1 + 2 + 3 + 5 = 11. A query that matches nothing must sum to 0 rather than null.
            Assert.Equal(11, dal.Sum(byQty, "Qty"));
            Assert.Equal(0, dal.Sum(new Query().With(new Criterion("Qty", 99, Criterion.CriteriaOperator.Equal)), "Qty"));
            StandIn.Execute("update Item set Flag = 1");
            // With every Flag set to 1, the four Qty >= 1 rows share a single distinct Flag value.
            Assert.Equal(1, dal.CountWithDistinct(byQty, new[] { "Flag" }));
            // new Query(true) must reach all five rows; sorting the ids leaves their order
            // unchecked.
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, Ids(dal.FindBy(new Query(true))).OrderBy(i => i));
        }

        public class ItemFilter : Filter
        {
            /// <summary>
            /// Each InitProperty pairs a property with the operator its criterion uses. J07 shows
            /// that a null property yields no criterion, since only Name appears while Qty is
            /// unset.
            /// </summary>
            public ItemFilter()
            {
                InitProperty("Name", Criterion.CriteriaOperator.Left_Matched);
                InitProperty("Qty", Criterion.CriteriaOperator.GreaterOrEqual);
            }

            public string Name { get; set; }
            public int? Qty { get; set; }
        }

        [Fact]
        public void J07_FilterToQuery()
        {
            ItemDAL dal = Seed();
            ItemFilter filter = new ItemFilter { Name = "apple" };
            Assert.Equal(new[] { new Criterion("Name", "apple", Criterion.CriteriaOperator.Left_Matched) }, filter.GetCriterions());
            filter.Qty = 2;
            // A Name starting with apple and Qty >= 2 leaves only id 5, because id 1 has Qty 1.
            Assert.Equal(new[] { 5 }, Ids(dal.FindBy(filter.ConvertToQuery())));
            filter.Name = null;
            // With Name cleared only Qty >= 2 is left. The false argument gives descending ids, 5,
            // 3, 2, while the Or query below comes back ascending.
            Assert.Equal(new[] { 5, 3, 2 }, Ids(dal.FindBy(filter.ConvertToQuery(false))));
            Query or = filter.ConvertToQuery(Query.Enum_QueryOperator.Or);
            Assert.Equal(Query.Enum_QueryOperator.Or, or.QueryOperator);
            Assert.Equal(new[] { 2, 3, 5 }, Ids(dal.FindBy(or)));
        }

        [Fact]
        public void J08_FindById()
        {
            ItemDAL dal = Seed();
            Assert.Equal("cherry", dal.FindBy(3).Name);
            // Only id and Price are read, so Name stays null. An unknown id gives null instead of
            // throwing.
            Item named = dal.FindBy(4, new[] { "id", "Price" });
            Assert.Equal(4.00m, named.Price);
            Assert.Null(named.Name);
            Assert.Null(dal.FindBy(99));
        }

        [Fact]
        public void J09_AddOne()
        {
            ItemDAL dal = Seed();
            // Add returns the new identity: 6 after the five seeded rows, then 7.
            Assert.Equal(6, dal.Add(new Item { Name = "fig", Qty = 6, Price = 6.5m, Made = new DateTime(2025, 6, 6, 12, 30, 0), Flag = true }));
            Assert.Equal(7, dal.Add(new Item { Name = "grape" }));
            // With false the given Id is inserted as is and returned. After id 2 is removed, the
            // same path can put a row back at 2.
            Assert.Equal(100, dal.Add(new Item { Id = 100, Name = "kept" }, false));
            Assert.Equal(new Item { Id = 6, Name = "fig", Qty = 6, Price = 6.5m, Made = new DateTime(2025, 6, 6, 12, 30, 0), Flag = true }, dal.FindBy(6));
            Assert.Equal("kept", dal.FindBy(100).Name);
            dal.Remove(2);
            Assert.Equal(2, dal.Add(new Item { Id = 2, Name = "back" }, false));
        }

        [Fact]
        public void J10_AddMany()
        {
            ItemDAL dal = Seed();
            dal.Add(new List<Item> { new Item { Name = "a1" }, new Item { Name = "a2", Qty = 11 } });
            List<Item> bulk = Enumerable.Range(0, 60).Select(i => new Item { Name = "b" + i, Qty = i, Price = i + 0.25m, Made = new DateTime(2020, 1, 1).AddDays(i), Flag = i % 2 == 0 }).ToList();
            dal.Add(bulk);
            IList<Item> all = dal.FindAll();
            Assert.Equal(67, all.Count);
            // 5 seeded + 2 + 60 = 67 rows. The two single items follow the seeded ones in id
            // order, and a1's unset Qty reads back as null.
            Assert.Equal(new[] { "a1", "a2" }, all.Skip(5).Take(2).Select(i => i.Name));
            Assert.Equal(new int?[] { null, 11 }, all.Skip(5).Take(2).Select(i => i.Qty));
            // The last generated item is i = 59: id 67, Qty 59, Price 59.25, Flag false because 59
            // is odd, and Made 59 days on, which the leap year makes 29 February.
            Assert.Equal(new Item { Id = 67, Name = "b59", Qty = 59, Price = 59.25m, Made = new DateTime(2020, 2, 29), Flag = false }, all[66]);
            dal.Remove(2);
            dal.Remove(3);
            // The given ids 3 and 2 are reused after their rows were removed, and AddBatch returns
            // them in input order.
            Assert.Equal(new[] { 3, 2 }, dal.AddBatch(new List<Item> { new Item { Id = 3, Name = "c" }, new Item { Id = 2, Name = "b" } }, false));
            List<Item> wide = Enumerable.Range(0, 420).Select(i => new Item { Name = "c" + i, Qty = i, Price = i, Made = new DateTime(2020, 1, 1), Flag = true }).ToList();
            Assert.Equal(Enumerable.Range(68, 420), dal.AddBatch(wide, true)); // 2100 个参数：分成两批
        }

        [Fact]
        public void J11_Save()
        {
            ItemDAL dal = Seed();
            Item banana = dal.FindBy(2);
            banana.Name = "plantain";
            banana.Price = 3.10m;
            dal.Save(banana);
            // Saving by id writes the edited name and price, so the reloaded item equals the
            // edited object.
            Assert.Equal(banana, dal.FindBy(2));

            // Saving with a query changes the Qty >= 3 rows, ids 3 and 5. The expected 1, 3, 4, 5
            // therefore needs ids 1 and 4 to have had Flag true already.
            dal.Save(new Item { Flag = true }, new Query().With(new Criterion("Qty", 3, Criterion.CriteriaOperator.GreaterOrEqual)));
            Assert.Equal(new[] { 1, 3, 4, 5 }, Ids(dal.FindBy(new Query().With(new Criterion("Flag", true, Criterion.CriteriaOperator.Equal)))));
            Query qtyTwo = new Query { QueryOperator = Query.Enum_QueryOperator.Or };
            qtyTwo.AddOrCriterion(new Criterion("Qty", 2, Criterion.CriteriaOperator.Equal));
            // An Or query holding one criterion still matches only Qty 2, so only id 2 is renamed.
            dal.Save(new Item { Name = "two" }, qtyTwo);
            Assert.Equal(new[] { 2 }, Ids(dal.FindBy(new Query().With(new Criterion("Name", "two", Criterion.CriteriaOperator.Equal)))));

            dal.Save(new[] { new Item { Id = 1, Name = "one" }, new Item { Id = 4, Qty = 4 } });
            Assert.Equal("one", dal.FindBy(1).Name);
            Assert.Equal(4, dal.FindBy(4).Qty);

            // Each item in the list is applied to the Qty >= 4 rows, now ids 4 and 5. Both get
            // Price 9 and Flag false, while ids 1 to 3 keep 1.50, 3.10 and null.
            dal.Save(new[] { new Item { Price = 9m }, new Item { Flag = false } }, new Query().With(new Criterion("Qty", 4, Criterion.CriteriaOperator.GreaterOrEqual)));
            Assert.Equal(new decimal?[] { 1.50m, 3.10m, null, 9m, 9m }, dal.FindAll().Select(i => i.Price));
            Assert.Equal(new bool?[] { true, false, true, false, false }, dal.FindAll().Select(i => i.Flag));
        }

        [Fact]
        public void J12_Remove()
        {
            ItemDAL dal = Seed();
            dal.Remove(2);
            // Removing id 2 and then Qty >= 3 (ids 3 and 5) leaves ids 1 and 4.
            dal.Remove(new Query().With(new Criterion("Qty", 3, Criterion.CriteriaOperator.GreaterOrEqual)));
            Assert.Equal(new[] { 1, 4 }, Ids(dal.FindAll()));
            Query qtyOne = new Query { QueryOperator = Query.Enum_QueryOperator.Or };
            qtyOne.AddOrCriterion(new Criterion("Qty", 1, Criterion.CriteriaOperator.Equal));
            dal.Remove(qtyOne);
            Assert.Equal(new[] { 4 }, Ids(dal.FindAll()));
            dal.Clear(false);
            Assert.Equal(0, dal.Count());
            // The first Clear empties the table, so the table is seeded again before Clear(true)
            // is checked.
            dal = Seed();
            dal.Clear(true);
            Assert.Equal(0, dal.Count());
        }

        [Fact]
        public void J13_ReadHints()
        {
            ItemDAL dal = Seed();
            // Changing ReadType must not change results: the same five rows, the same apple prefix
            // matches (1 and 5), and the same paging.
            dal.ReadType = Enum_ReadType.ReadPast;
            Assert.Equal(5, dal.FindAll().Count);
            Assert.Equal(new[] { 1, 5 }, Ids(dal.FindBy(new Query().With(new Criterion("Name", "apple", Criterion.CriteriaOperator.Left_Matched)))));
            dal.ReadType = Enum_ReadType.ReadUnlock;
            Assert.Equal("date", dal.FindBy(4).Name);
            int total = 0;
            Assert.Equal(new[] { 4, 5 }, Ids(dal.FindAll(4, 5, ref total)));
        }

        public class Gadget : Entity<Gadget>
        {
            public string Label { get; set; }
            public int? Size { get; set; }
        }

        public class GadgetDAL : DAL<Gadget>
        {
            public GadgetDAL() : base(ConnectionString, "Gadget")
            {
                // Map ties Label to the gadget_label column. J14 checks that mapping on insert,
                // prefix query, update and a partial read.
                Map("Label", "gadget_label");
            }
        }

        [Fact]
        public void J14_ColumnMapping()
        {
            // A freshly created table is what lets the three adds below get ids 1 to 3.
            StandIn.Execute("drop table if exists Gadget; create table Gadget (id int identity(1,1) primary key, gadget_label nvarchar(50), Size int)");
            GadgetDAL dal = new GadgetDAL();
            dal.Add(new Gadget { Label = "bolt", Size = 1 });
            dal.Add(new List<Gadget> { new Gadget { Label = "nut", Size = 2 }, new Gadget { Label = "screw", Size = 3 } });
            Assert.Equal(new[] { "bolt", "nut", "screw" }, dal.FindAll().Select(g => g.Label));
            Query query = new Query().With(new Criterion("Label", "s", Criterion.CriteriaOperator.Left_Matched));
            // A Left_Matched Label is a prefix match on gadget_label, and only screw (id 3) starts
            // with s.
            Assert.Equal(new[] { 3 }, Ids(dal.FindBy(query)));
            dal.Save(new Gadget { Id = 2, Label = "washer" });
            Assert.Equal("washer", Scalar("select gadget_label from Gadget where id = 2"));
            Assert.Equal("washer", dal.FindBy(2, new[] { "Label" }).Label);
        }

        [Fact]
        public void J15_StoredProceduresAndRawSql()
        {
            ItemDAL dal = Seed();
            StandIn.Execute("create proc ItemsFrom @Qty int as begin select * from Item where Qty >= @Qty order by id; end");
            StandIn.Execute("create procedure CountItems @Qty int as begin set nocount on; return (select count(1) from Item where Qty >= @Qty); end");
            StandIn.Execute("create proc AddItem @Name nvarchar(100), @Qty int, @Price decimal(18,2) as begin insert into Item (Name, Qty, Price) values (@Name, @Qty, @Price); return scope_identity(); end");
            StandIn.Execute("create proc SaveItem @Id int, @Name nvarchar(100) as begin update Item set Name = @Name where id = @Id; end");
            StandIn.Execute("create proc RemoveItem @id int as begin delete from Item where id = @id; end");

            Assert.Equal(new[] { 3, 5 }, Ids(dal.FindBySP("ItemsFrom", new SqlParameter("@Qty", 3))));
            // The expected 2, 3, 5 show that the Qty criterion reaches ItemsFrom as @Qty, so the
            // procedure's Qty >= filter applies, not Qty = 2.
            Assert.Equal(new[] { 2, 3, 5 }, Ids(dal.FindByBase(new Query().With(new Criterion("Qty", 2, Criterion.CriteriaOperator.Equal)), "", "ItemsFrom")));
            // Qty >= 2 counts ids 2, 3 and 5.
            Assert.Equal(3, dal.ExecSP("CountItems", new SqlParameter("@Qty", 2)));
            Assert.Equal(6, dal.AddBySP(new Item { Name = "fig", Qty = 6, Price = 6.25m }, "AddItem"));
            Assert.Equal(6.25m, dal.FindBy(6).Price);
            dal.SaveBySP(new Item { Id = 6, Name = "figs" }, "SaveItem");
            Assert.Equal("figs", dal.FindBy(6).Name);
            dal.RemoveBySP(1, "RemoveItem");
            // With id 1 removed, Qty > 3 matches id 5 and the new id 6.
            Assert.Equal(new[] { 5, 6 }, Ids(dal.FindBySql("select * from Item where Qty > @q order by id", new SqlParameter("@q", 3))));
            Query byQty = new Query().With(new Criterion("Qty", 2, Criterion.CriteriaOperator.GreaterOrEqual));
            byQty.AddOrderByClause(new OrderByClause("Qty", false));
            // Ordering by Qty descending puts fig (Qty 6) before id 5 (Qty 5).
            Assert.Equal(new[] { 6, 5 }, Ids(dal.FindTop(byQty, 2)));
        }

        [Fact]
        public void J16_EntityEquality()
        {
            Item a = new Item { Id = 1, Name = "x", Qty = 2 }, b = new Item { Id = 1, Name = "x", Qty = 2 }, c = new Item { Id = 1, Name = "y" };
            Assert.True(a.Equals(b));
            Assert.False(a.Equals(c));
            Assert.False(a.Equals(null));
            Assert.False(a.Equals(new Gadget { Id = 1 }));
            // The two-argument Equals ignores Name and Qty: items with the same Id match, and a
            // different Id does not.
            Assert.True(a.Equals(a, c));
            Assert.False(a.Equals(a, new Item { Id = 2, Name = "x", Qty = 2 }));
            // Comparing on Name, Distinct keeps a (the first of a and b, both named x) and c.
            Assert.Equal(new[] { a, c }, new[] { a, b, c }.Distinct(new Compare<Item>((x, y) => x.Name == y.Name)));
        }

        [Fact]
        public void J17_ErrorPaths()
        {
            ItemDAL dal = Seed();
            // A missing table and a missing view both come out as ObjectDoesNotExistException
            // rather than as a raw SqlException.
            Assert.Throws<ObjectDoesNotExistException>(() => new ItemDAL("Nowhere").FindAll());
            Assert.Throws<ObjectDoesNotExistException>(() => new ItemDAL("Item", "NoView").FindBy(new Query()));
            Assert.Throws<PropertyException>(() => dal.Save(new Item { Name = "no id" }));
            Assert.Throws<ArgumentException>(() => new Query(new List<OrderByClause>()));
            // FindByBase is expected to reject both an empty view and procedure pair and a call
            // naming both.
            Assert.Throws<ApplicationException>(() => dal.FindByBase(new Query(), "", ""));
            Assert.Throws<ApplicationException>(() => dal.FindByBase(new Query(), "Item", "ItemsFrom"));
            Assert.Throws<SqlException>(() => StandIn.Execute("update Nowhere set x = 1"));
            Assert.Throws<SqlException>(() => dal.FindBySql("select * from Item where"));
            // None of the failed calls changed data, so all five seeded rows remain.
            Assert.Equal(5, dal.Count());
        }
    }
}
