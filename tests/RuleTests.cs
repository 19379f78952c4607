/*
 * Exercises the DAL's query and write rules against the five seeded Item rows: every criteria
 * operator, how And and Or criterion lists combine under the query operator, ordering, multi-row
 * Add, and a Save too large for SQL Server's parameter limit. Each test first calls Seed, so ids
 * start at 1 and no test sees another test's rows. Results are compared as id arrays, so each
 * assertion checks both which rows match and the order they come back in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Framework.Model;
using Xunit;
using static Framework.Tests.StandIn;
using Op = Framework.Model.Criterion.CriteriaOperator;

namespace Framework.Tests
{
    /// <summary>任务所依赖的规则：条件运算符、And/Or、排序、批量与 bulk、超过 2099 个参数的保存</summary>
    public class RuleTests
    {
        /// <summary>
        /// Puts all criteria into one And list on a fresh Query, so every criterion must hold; the
        /// expected arrays list ids ascending, the default order.
        /// </summary>
        private static int[] Where(ItemDAL dal, params Criterion[] criteria)
        {
            return Ids(dal.FindBy(new Query().With(criteria)));
        }

        [Fact]
        public void EachCriteriaOperatorSelectsItsRows()
        {
            ItemDAL dal = Seed(); // Qty: 1, 2, 3, null, 5
            Assert.Equal(new[] { 1 }, Where(dal, new Criterion("Name", "apple", Op.Equal)));
            // Row 4 has a null Qty, so it drops out of NotEqual, NotIn and the plain comparisons;
            // only EqualNull and the OrNull operators bring it back.
            Assert.Equal(new[] { 1, 3, 5 }, Where(dal, new Criterion("Qty", 2, Op.NotEqual)));
            // As asserted, LessThanEqual and GreaterThanEqual leave out the bound value 3, while
            // LessOrEqual and GreaterOrEqual keep it.
            Assert.Equal(new[] { 1, 2 }, Where(dal, new Criterion("Qty", 3, Op.LessThanEqual)));
            Assert.Equal(new[] { 5 }, Where(dal, new Criterion("Qty", 3, Op.GreaterThanEqual)));
            Assert.Equal(new[] { 1, 2, 3 }, Where(dal, new Criterion("Qty", 3, Op.LessOrEqual)));
            Assert.Equal(new[] { 3, 5 }, Where(dal, new Criterion("Qty", 3, Op.GreaterOrEqual)));
            // Left_Matched finds names starting with the value (apple, apple pie), Right_Matched
            // names ending with it (apple, date, apple pie), and Middle_Matched names containing
            // it (banana).
            Assert.Equal(new[] { 1, 5 }, Where(dal, new Criterion("Name", "app", Op.Left_Matched)));
            Assert.Equal(new[] { 1, 4, 5 }, Where(dal, new Criterion("Name", "e", Op.Right_Matched)));
            Assert.Equal(new[] { 2, 3 }, Where(dal, new Criterion("Name", "e", Op.Right_NotMatched)));
            Assert.Equal(new[] { 2 }, Where(dal, new Criterion("Name", "an", Op.Middle_Matched)));
            Assert.Equal(new[] { 1, 3 }, Where(dal, new Criterion("Qty", new List<int> { 1, 3 }, Op.In)));
            Assert.Equal(new[] { 2, 5 }, Where(dal, new Criterion("Qty", new[] { 1, 3 }, Op.NotIn)));
            // An empty In list matches nothing and an empty NotIn list matches every row, the null
            // row 4 included, rather than the query failing.
            Assert.Empty(Where(dal, new Criterion("Qty", new List<int>(), Op.In)));
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, Where(dal, new Criterion("Qty", new List<int>(), Op.NotIn)));
            // Bounds given as 3 and 2 still select Qty 2 and 3, so Between accepts the bounds in
            // either order.
            Assert.Equal(new[] { 2, 3 }, Where(dal, new Criterion("Qty", new Range<int>(3, 2), Op.Between)));
            Assert.Equal(new[] { 4 }, Where(dal, new Criterion("Qty", true, Op.EqualNull)));
            Assert.Equal(new[] { 1, 2, 3, 5 }, Where(dal, new Criterion("Qty", false, Op.EqualNull)));
            // LessOrNull 2 keeps Qty 1 and the null row 4; NotEqualORNull 2 keeps every row except
            // the one with Qty 2.
            Assert.Equal(new[] { 1, 4 }, Where(dal, new Criterion("Qty", 2, Op.LessOrNull)));
            Assert.Equal(new[] { 1, 3, 4, 5 }, Where(dal, new Criterion("Qty", 2, Op.NotEqualORNull)));
            // 空值条件被忽略；同一列上的两个条件各用各的参数
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, Where(dal, new Criterion("Name", "", Op.Equal), new Criterion("Qty", null, Op.Equal)));
            Assert.Equal(new[] { 2, 3 }, Where(dal, new Criterion("Qty", 2, Op.GreaterOrEqual), new Criterion("Qty", 3, Op.LessOrEqual)));
            // The lower-case column name qty still resolves, and the range 5..2 trims the In set
            // 1, 2, 3 down to 2 and 3.
            Assert.Equal(new[] { 2, 3 }, Where(dal, new Criterion("Qty", new[] { 1, 2, 3 }, Op.In), new Criterion("qty", new Range<int>(5, 2), Op.Between)));
        }

        [Fact]
        public void AndListAndOrListJoinByQueryOperator()
        {
            // With the default And operator this reads Flag = 1 AND (Name = date OR Qty = 5); row
            // 5 has Qty 5 but Flag 0, so only row 4 passes.
            ItemDAL dal = Seed(); // Flag: 1, 0, null, 1, 0
            Query query = new Query().With(new Criterion("Flag", true, Op.Equal));
            query.AddOrCriterion(new List<Criterion> { new Criterion("Name", "date", Op.Equal), new Criterion("Qty", 5, Op.Equal) });
            Assert.Equal(new[] { 4 }, Ids(dal.FindBy(query)));
            // Switching the same query to Or gives Flag = 1 OR (...): rows 1 and 4 match by Flag
            // and row 5 by Qty, and Count applies the same filter.
            query.QueryOperator = Query.Enum_QueryOperator.Or;
            Assert.Equal(new[] { 1, 4, 5 }, Ids(dal.FindBy(query)));
            Assert.Equal(3, dal.Count(query));

            // Or criteria added one at a time, with no And list, match Qty 2 (row 2) or a null
            // Price (row 3).
            Query orOnly = new Query { QueryOperator = Query.Enum_QueryOperator.Or };
            orOnly.AddOrCriterion(new Criterion("Qty", 2, Op.Equal));
            orOnly.AddOrCriterion(new Criterion("Price", true, Op.EqualNull));
            Assert.Equal(new[] { 2, 3 }, Ids(dal.FindBy(orOnly)));
        }

        [Fact]
        public void OrderByClausesReplaceTheDefaultIdOrder()
        {
            ItemDAL dal = Seed();
            Assert.Equal(new[] { 5, 4, 3, 2, 1 }, Ids(dal.FindBy(new Query(orderByIDAsc: false))));
            Query byQty = new Query();
            byQty.AddOrderByClause(new OrderByClause("Qty", false));
            // A clause added to a default query replaces the id order: Qty descending gives 5, 3,
            // 2, 1 and puts the null row 4 last.
            Assert.Equal(new[] { 5, 3, 2, 1, 4 }, Ids(dal.FindBy(byQty)));
            Query idFirst = new Query(orderByIDAsc: false);
            idFirst.AddOrderByClause(new OrderByClause("Qty", false));
            // With orderByIDAsc false, id descending comes first, so the Qty clause no longer
            // changes the result.
            Assert.Equal(new[] { 5, 4, 3, 2, 1 }, Ids(dal.FindBy(idFirst)));
            // Clauses passed to the constructor apply as well; ascending Price puts the null price
            // of row 3 first.
            Assert.Equal(new[] { 3, 1, 2, 4, 5 }, Ids(dal.FindBy(new Query(new List<OrderByClause> { new OrderByClause("Price", true) }))));
        }

        [Fact]
        public void AddManyBatchesUpTo50AndBulkCopiesMore()
        {
            ItemDAL dal = Seed();
            // With false as second argument the explicit Ids 100 to 149 and 200 to 250 are kept;
            // per the test name, 50 rows go as a batch and 51 trigger bulk copy.
            dal.Add(Enumerable.Range(0, 50).Select(i => new Item { Id = 100 + i, Name = "batch" + i, Qty = i }).ToList(), false);
            dal.Add(Enumerable.Range(0, 51).Select(i => new Item { Id = 200 + i, Name = "bulk" + i, Qty = i }).ToList(), false);
            // Without the flag, Ids come from the identity column, which the assertions expect to
            // continue at 251 after the explicit 250.
            dal.Add(Enumerable.Range(0, 50).Select(i => new Item { Name = "batch" + i }).ToList());
            // bulk 复制每个实体的全部列，不只是第一个实体有值的列
            dal.Add(Enumerable.Range(0, 51).Select(i => new Item { Name = "bulk" + i, Price = i == 0 ? null : i / 4m }).ToList());
            IList<Item> all = dal.FindAll();
            // 5 seeded rows plus 50 + 51 + 50 + 51 added gives 207.
            Assert.Equal(5 + 50 + 51 + 50 + 51, all.Count);
            Assert.Equal(Enumerable.Range(100, 50).Concat(Enumerable.Range(200, 51)), Ids(all.Skip(5).Take(101)));
            Assert.Equal(Enumerable.Range(251, 101), Ids(all.Skip(106)));
            // Index 105 is the last explicit-id row (5 + 50 + 51 - 1), id 250 with i = 50; index
            // 206 is the last row overall, id 351, with Price 50 / 4 = 12.50.
            Assert.Equal(new Item { Id = 250, Name = "bulk50", Qty = 50 }, all[105]);
            Assert.Equal(new Item { Id = 351, Name = "bulk50", Price = 12.50m }, all[206]);
        }

        [Fact]
        public void SavePast2099ParametersSwitchesToLiteralValues()
        {
            ItemDAL dal = Seed();
            // Truncating restarts the identity, so the 1100 new rows get ids 1 to 1100 and Qty
            // equals Id - 1, which the final assertion relies on.
            dal.Clear(true);
            dal.Add(Enumerable.Range(0, 1100).Select(i => new Item { Name = "n" + i, Qty = i }).ToList());
            List<Item> items = dal.FindAll().ToList();
            // Updating five data columns on 1100 rows needs far more than 2099 parameters, forcing
            // the literal-value path; the apostrophe in each name checks that string literals are
            // escaped.
            foreach (Item item in items)
            {
                item.Name = "O'Brien " + item.Id;
                item.Qty = item.Qty * 2;
                // A Price such as 1.25 would print as 1,25 under the German culture set below
                // unless it is formatted invariantly.
                item.Price = item.Id + 0.25m;
                item.Made = new DateTime(2020, 1, 2, 3, 4, 5);
                item.Flag = item.Id % 2 == 0;
            }
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // 字面量与区域设置无关
            // The finally block restores the caller's culture even if Save throws, so later tests
            // keep it.
            try { dal.Save(items); } finally { CultureInfo.CurrentCulture = culture; }
            IList<Item> saved = dal.FindAll();
            Assert.Equal(1100, saved.Count);
            // Every column is checked on every row; for example Id 7 must read back Qty 12, Price
            // 7.25 and Flag false.
            Assert.All(saved, item => Assert.Equal(new Item { Id = item.Id, Name = "O'Brien " + item.Id, Qty = (item.Id - 1) * 2, Price = item.Id + 0.25m, Made = new DateTime(2020, 1, 2, 3, 4, 5), Flag = item.Id % 2 == 0 }, item));
        }
    }
}
