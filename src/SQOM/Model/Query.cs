/*
 * Holds query criteria as plain data. A Query collects AND criteria, OR criteria, order-by
 * clauses, a random-order flag and an And/Or operator. Criterion pairs a property name, a value
 * and an operator, OrderByClause names a sort property and direction, and Range<T> carries Min and
 * Max as objects. Nothing here builds SQL; consumers read the lists through the public getters,
 * which return the live lists rather than copies.
 */
using System;
using System.Collections.Generic;

namespace Framework.Model
{
    public class Query
    {
        private List<Criterion> _criteria = new List<Criterion>();

        private List<OrderByClause> _orderByclause = new List<OrderByClause>();
        private Enum_QueryOperator _queryOperator;
        private List<Criterion> _OrList = new List<Criterion>();
        private bool _isRandom = false;

        /// <summary>
        /// Stays true unless the optional-argument constructor received an explicit orderByIDAsc;
        /// while true, AddOrderByClause discards a lone id clause before adding its own.
        /// </summary>
        private bool isDefaultOrder = true;

        public bool IsRandom
        {
            get { return _isRandom; }
        }

        public List<Criterion> AndCriterias
        {
            get { return _criteria; }
        }

        public List<OrderByClause> OrderByclause
        {
            get { return _orderByclause; }
        }

        public Enum_QueryOperator QueryOperator
        {
            get { return _queryOperator; }
            set { _queryOperator = value; }
        }

        public List<Criterion> OrCriterias
        {
            get { return _OrList; }
        }

        /// <summary>
        /// 最低的构造方法  默认带着根据主键id排序
        /// </summary>
        public Query(bool isRandomOrder = false, bool? orderByIDAsc = null)
        {
            _isRandom = isRandomOrder;
            if (orderByIDAsc != null)
            {
                isDefaultOrder = false;
            }
            // A null direction means ascending: Query() orders by [id asc], and Query(false,
            // false) orders by [id desc] with the default flag cleared.
            bool isAsc = orderByIDAsc==null?true:(bool)orderByIDAsc;
            _orderByclause.Add(new OrderByClause("id", isAsc));
        }

        /// <summary>
        /// This constructor adds no implicit id clause and leaves isDefaultOrder true, so a list
        /// holding only an id clause is still replaced by a later AddOrderByClause.
        /// </summary>
        public Query(List<OrderByClause> orderByClause)
        {
            if (orderByClause == null || orderByClause.Count == 0)
            {
                throw new ArgumentException("传入参数异常，orderByClause不能为空");
            }
            // The clauses are copied into this query's own list, so later changes to the caller's
            // list do not reach it.
            _orderByclause.AddRange(orderByClause);
            _isRandom = false;
        }

        public void AddAndCriterion(Criterion criterion)
        {
            _criteria.Add(criterion);
        }

        public void AddAndCriterion(List<Criterion> criterions)
        {
            foreach (Criterion criterion in criterions)
            {
                _criteria.Add(criterion);
            }
        }

        public void AddOrderByClause(OrderByClause orderByClause)
        {
            // The id check ignores case. Query() holds [id asc], and AddOrderByClause(name asc)
            // turns it into [name asc]; a second call then appends, giving [name asc, x]. With
            // Query(false, true) the id clause stays first.
            if (isDefaultOrder && _orderByclause.Count == 1 && _orderByclause[0].PropertyName.ToLower() == "id")
            {
                _orderByclause.Clear();
            }
            _orderByclause.Add(orderByClause);
        }

        public void AddOrCriterion(Criterion criterion)
        {
            _OrList.Add(criterion);
        }

        public void AddOrCriterion(List<Criterion> criterions)
        {
            foreach (Criterion criterion in criterions)
            {
                _OrList.Add(criterion);
            }
        }

        /// <summary>
        /// 标记要使用or相联还是and相联，实体中查询方式使用and
        /// </summary>
        public enum Enum_QueryOperator
        {
            /// <summary>
            /// and
            /// </summary>
            And,
            /// <summary>
            /// or
            /// </summary>
            Or
        }
    }

    /// <summary>
    /// 查询条件
    /// </summary>
    public class Criterion
    {
        /// <summary>
        /// Fields are public and mutable; Filter fills them from a property name, its non-null
        /// value and the registered operator.
        /// </summary>
        public string propertyName;

        public object value;

        public CriteriaOperator criteriaOperator;


        public Criterion(string propertyName, object value, CriteriaOperator criteriaOperator)
        {
            this.propertyName = propertyName;
            this.value = value;
            this.criteriaOperator = criteriaOperator;
        }

        public override bool Equals(object obj)
        {
            Criterion tmp = obj as Criterion;
            bool res = false;
            if (tmp != null)
            {
                // Value is compared with Equals, so a Criterion whose value is null throws
                // NullReferenceException when compared to another Criterion.
                res = propertyName == tmp.propertyName && criteriaOperator == tmp.criteriaOperator && value.Equals(tmp.value);
            }
            return res;
        }

        public override int GetHashCode()
        {
            // A constant hash sends every Criterion to one bucket, leaving Equals to decide
            // matches in hash-based collections.
            return 1;
        }

        /// <summary>
        /// 条件运算符
        /// </summary>
        public enum CriteriaOperator
        {
            /// <summary>
            /// Equal is the first member, value 0, so it is also the default of an unset
            /// CriteriaOperator.
            /// </summary>
            Equal,
            /// <summary>
            /// 不等于
            /// </summary>
            NotEqual,
            /// <summary>
            /// 小于等于
            /// </summary>
            LessThanEqual,
            /// <summary>
            /// 大于等于
            /// </summary>
            GreaterThanEqual,
            /// <summary>
            /// 小于等于，或者为空
            /// </summary>
            LessOrEqual,
            /// <summary>
            /// 大于等于或者为空
            /// </summary>
            GreaterOrEqual,
            /// <summary>
            /// 左匹配
            /// </summary>
            Left_Matched,
            /// <summary>
            /// 右匹配
            /// </summary>
            Right_Matched,
            /// <summary>
            /// 右不匹配
            /// </summary>
            Right_NotMatched,
            /// <summary>
            /// 中间匹配
            /// </summary>
            Middle_Matched,
            /// <summary>
            /// 在列表中
            /// </summary>
            In,
            /// <summary>
            /// 不在列表中
            /// </summary>
            NotIn,
            /// <summary>
            /// 在一个区间
            /// </summary>
            Between,

            /// <summary>
            /// 等于或空
            /// </summary>
            EqualNull,

            /// <summary>
            /// 小于或空
            /// </summary>
            LessOrNull,
            /// <summary>
            /// 不等于或者为空，一般用于判断 标记类型字段
            /// </summary>
            NotEqualORNull
        }
    }


    /// <summary>
    /// 字段排序
    /// </summary>
    public class OrderByClause
    {
        private bool _isAsc;
        private string _propertyName;

        /// <summary>
        /// Direction and property name are fixed at construction and exposed read-only.
        /// </summary>
        public OrderByClause(string propertyName, bool isAsc)
        {
            _isAsc = isAsc;
            _propertyName = propertyName;
        }

        public bool IsAsc
        {
            get { return _isAsc; }
        }

        public string PropertyName
        {
            get { return _propertyName; }
        }
    }

    /// <summary>
    /// 范围类的基类，主要是能随机变Max和Min的类型
    /// </summary>
    public abstract class RangeBase
    {
        /// <summary>
        /// 最小值
        /// </summary>
        abstract public object Min { get; set; }
        /// <summary>
        /// 最大值
        /// </summary>
        abstract public object Max { get; set; }
    }

    /// <summary>
    /// 一个数值范围类
    /// </summary>
    public class Range<T> : RangeBase
    {
        /// <summary>
        /// Leaves both bounds null.
        /// </summary>
        public Range()
        {
        }

        /// <summary>
        /// The argument order is Max then Min. The values are stored as object so code holding a
        /// RangeBase can read them without knowing T.
        /// </summary>
        public Range(T Max, T Min)
        {
            this.Max = Max;
            this.Min = Min;
        }

        /// <summary>
        /// 最小值
        /// </summary> 
        public override object Min { get; set; }
        /// <summary>
        /// 最大值
        /// </summary>
        public override object Max { get; set; }
    }
}
