/*
 * Turns the non-null properties of a filter subclass into a Query. Subclasses call InitProperty to
 * register one operator per property name. GetCriterions reflects over the runtime type's
 * properties, and each ConvertToQuery overload adds those criteria as AND conditions. Compare<T>
 * separately adapts an equality delegate to IEqualityComparer<T>.
 */
using System.Collections;
using System.Collections.Generic;

namespace Framework.Model
{
    public delegate bool EqualsComparer<T>(T x, T y);

    public class Compare<T> : IEqualityComparer<T>
    {
        private EqualsComparer<T> _equalsComparer;

        public Compare(EqualsComparer<T> equalsComparer)
        {
            _equalsComparer = equalsComparer;
        }

        public bool Equals(T x, T y)
        {
            // A comparer built with a null delegate treats no two values as equal.
            return _equalsComparer != null && _equalsComparer(x, y);
        }

        public int GetHashCode(T obj)
        {
            // Hashing goes by ToString, so values the delegate deems equal must also render the
            // same text for hash sets to match them.
            return obj.ToString().GetHashCode();
        }
    }


    /// <summary>
    /// 展示过滤
    /// </summary>
    public class Filter
    {
        private Hashtable hashtable = new Hashtable();

        public Filter()
        {
        }


        /// <summary>
        /// 初始化属性
        /// </summary>
        /// <param name="propertyName"></param>
        /// <param name="criteriaOperator"></param>
        protected void InitProperty(string propertyName, Criterion.CriteriaOperator criteriaOperator)
        {
            // Hashtable.Add throws on a second registration of the same property name.
            hashtable.Add(propertyName, criteriaOperator);
        }

        /// <summary>
        /// 由实体得到查询条件对象集
        /// </summary>
        /// <returns></returns>
        public List<Criterion> GetCriterions()
        {
            List<Criterion> criterions = new List<Criterion>();
            Criterion criterion;
            object obj = new object();
            foreach (var item in EntityProperties.GetPropertiesFromType(GetType()))
            {
                obj = item.GetValue(this, null);
                if (obj != null)//不直接插入NULL，只查找插入的值不为空的属性
                {
                    // Every property with a non-null value must have been registered: an absent
                    // key yields null, and unboxing that null to CriteriaOperator throws.
                    criterion = new Criterion(item.Name, obj, (Criterion.CriteriaOperator)hashtable[item.Name]);
                    criterions.Add(criterion);
                }
            }
            return criterions;
        }

        /// <summary>
        /// 把当前实体对象的字段提取出来组成查询条件
        /// </summary>
        /// <returns></returns>
        public Query ConvertToQuery()
        {
            Query query = new Query();
            query.AddAndCriterion(GetCriterions());
            return query;
        }

        /// <summary>
        /// 把当前实体对象的字段提取出来组成查询条件
        /// </summary>
        /// <param name="orderByIdAsc">是否ID正序</param>
        /// <returns></returns>
        public Query ConvertToQuery(bool orderByIdAsc)
        {
            Query query = new Query();
            query.AddAndCriterion(GetCriterions());
            // A new Query already orders by id ascending, and AddOrderByClause replaces that
            // default, so false gives [id desc] rather than two id clauses.
            query.AddOrderByClause(new OrderByClause("id",orderByIdAsc));
            return query;
        }


        public Query ConvertToQuery(Query.Enum_QueryOperator queryOperator)
        {
            Query query = new Query();
            query.AddAndCriterion(GetCriterions());
            query.QueryOperator = queryOperator;
            return query;
        }
    }
}
