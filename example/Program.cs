/*
 * Runs a console walk-through of the Framework data layer against the database named by the
 * connection string given as the first argument. Main recreates the Person table, then drives one
 * PersonDAL through adding five rows, reading them all and by id, filtered and paged queries,
 * counts, an update and a delete. Each list result goes through Print. The steps share one table,
 * so later lookups by id depend on the rows added earlier.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Framework.Model;
using Framework.SQL;

namespace Example
{
    /// <summary>
    /// 实体：对应表 Person
    /// </summary>
    public class Person : Entity<Person>
    {
        public string Name { get; set; }
        public int? Age { get; set; }
        public decimal? Salary { get; set; }
        public DateTime? Born { get; set; }
        public bool? Active { get; set; }

        public override string ToString()
        {
            // Null properties concatenate as empty text, so a row with no Age shows two commas in
            // a row; Born keeps only the date.
            return Id + " " + Name + ", " + Age + ", " + Salary + ", " + Born?.ToString("yyyy-MM-dd") + ", " + Active;
        }
    }

    /// <summary>
    /// 仓储：由 DAL&lt;T&gt; 派生
    /// </summary>
    public class PersonDAL : DAL<Person>
    {
        public PersonDAL(string connectionString, string tableName) : base(connectionString, tableName)
        {
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: example \"CONNECTION_STRING\"");
                // Exit code 2 marks a missing argument; a completed run returns 0.
                return 2;
            }
            string connectionString = args[0];

            #region 连接与建表
            Console.WriteLine("TestConnect: " + SqlHelper.TestConnect(connectionString));
            // Dropping and recreating the table restarts the identity at 1, so the five adds below
            // get ids 1 to 5, which FindBy(2) and Remove(1) rely on.
            SqlHelper.ExecuteNonQuery(connectionString, CommandType.Text,
                "drop table if exists Person; create table Person (id int identity(1,1) primary key, Name nvarchar(50), Age int, Salary decimal(18,2), Born datetime, Active bit)");
            #endregion

            #region 增加与读取
            PersonDAL dal = new PersonDAL(connectionString, "Person");
            string[] names = { "Alice", "Bob", "Carol", "Dave", "Eve" };
            for (int i = 0; i < names.Length; i++)
            {
                // For i = 2 this gives Carol, Age 30, Salary 3001.5, Born 1998-01-15, Active true;
                // odd i give Active false.
                int id = dal.Add(new Person { Name = names[i], Age = 20 + i * 5, Salary = 1000.5m * (i + 1), Born = new DateTime(2000 - i, 1, 15), Active = i % 2 == 0 });
                Console.WriteLine("Add " + names[i] + " -> id " + id);
            }
            Print("FindAll", dal.FindAll());
            Console.WriteLine("FindBy(2): " + dal.FindBy(2));
            Console.WriteLine("FindBy(99): " + (dal.FindBy(99) == null ? "null" : "found"));
            #endregion

            #region 条件查询
            Query query = new Query();
            query.AddAndCriterion(new Criterion("Age", 25, Criterion.CriteriaOperator.GreaterOrEqual));
            query.AddAndCriterion(new Criterion("Name", "e", Criterion.CriteriaOperator.Middle_Matched));
            // If the criteria work as the printed title says, only Eve passes: Alice is under 25,
            // Bob and Carol have no e, and Dave is inactive.
            query.AddAndCriterion(new Criterion("Active", false, Criterion.CriteriaOperator.NotEqual));
            Print("FindBy(Age >= 25, Name like %e%, Active != 0)", dal.FindBy(query));

            Query paged = new Query(orderByIDAsc: false);
            paged.AddAndCriterion(new Criterion("Age", new Range<int>(40, 20), Criterion.CriteriaOperator.Between));
            // total is filled through ref by the paged FindBy, so it is printed only after that
            // call.
            int total = 0;
            Print("FindBy(Age between 20 and 40, id desc, page 2 of 2 rows)", dal.FindBy(paged, 3, 2, ref total));
            Console.WriteLine("  total: " + total);
            Console.WriteLine("Count(): " + dal.Count() + ", Count(query): " + dal.Count(query));
            #endregion

            #region 保存与删除
            // Row 2 exists from the adds above; if it did not, the next line would throw
            // NullReferenceException.
            Person bob = dal.FindBy(2);
            bob.Age = 31;
            bob.Name = "Bob O'Neil";
            dal.Save(bob);
            Console.WriteLine("Save -> FindBy(2): " + dal.FindBy(2));
            dal.Remove(1);
            Print("Remove(1) -> FindAll", dal.FindAll());
            #endregion
            return 0;
        }

        private static void Print(string title, IList<Person> people)
        {
            // An empty list prints the header with 0 row(s) and nothing else.
            Console.WriteLine(title + ": " + people.Count + " row(s)");
            foreach (Person person in people)
            {
                Console.WriteLine("  " + person);
            }
        }
    }
}
