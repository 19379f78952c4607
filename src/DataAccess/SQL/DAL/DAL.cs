/*
 * Builds parameterized SQL Server commands for one entity type T and turns the result sets back
 * into T objects by reflection. Writes go to the table name and reads go to the view name. Each
 * public repository method checks that the needed name is set and calls a matching *_Base method.
 * That method turns a Query into a WHERE fragment through GetQuerySqlStr and GetCriterionSql,
 * wraps it with one of the GetSql* statement builders, and runs it through SqlHelper;
 * GetEntities/GetEntity then map the rows. Most text-mode read statements emit a count statement
 * before the row select, and FindEntities reads that count from the first result set before it
 * maps rows. Static state is shared by all instances with the same T: a column-name cache per
 * table or view, the business-to-physical column map, and a Random used to pick parameter-name
 * suffixes.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Reflection;
using Framework.Model;

namespace Framework.SQL
{
    using Criterion = Framework.Model.Criterion;
    /// <summary>
    /// 数据访问层基类
    /// </summary>
    /// <typeparam name="T">For Entity</typeparam>
    public abstract class DAL<T> : IRepository<T> where T : IEntity, new()
    {
        #region Constructor
        /// <summary>
        /// Target of the write operations (Add, Save, Remove). The public write methods throw
        /// NotImplementedException when it is null or empty.
        /// </summary>
        private string tableName;
        /// <summary>
        /// Target of the read operations (FindAll, FindBy, Count, Sum). It defaults to tableName so
        /// that reads and writes hit the same object.
        /// </summary>
        private string viewName;
        /// <summary>
        /// Backing value of ReadType. GetTableNameWithReadType consults it each time it builds a
        /// read statement, so a change applies to later queries only.
        /// </summary>
        private Enum_ReadType _readType;
        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="connectionString"></param>
        public DAL(string connectionString, string tableName,string viewName=null) 
        {
            this.tableName = tableName;
            // Only a null viewName falls back to the table. An empty string is kept as it is, and
            // every read method then throws NotImplementedException.
            if (viewName == null)
                this.viewName = tableName;
            else
                this.viewName = viewName;

                // Also written into a static member of another class, so each new instance
                // overwrites it there. The statements in this class use the instance field set
                // just below.
                ConnectionStringClass.ConnectionString = connectionString;
            // Every SqlHelper call in this class uses this string, so each instance can point at a
            // different database.
            this.connectionString = connectionString;
        }
        #endregion
       
        #region new for live

        /// <summary>
        /// 连接字符串
        /// </summary>
        private string connectionString;

        /// <summary>
        /// 读取类型
        /// </summary>
        public Enum_ReadType ReadType { get { return this._readType; } set { this._readType = value; } }


        #region QueryTranslater Method
        #region 翻译基类
        /// <summary>
        /// 把查询对象翻译成Sql条件
        /// </summary>
        /// <param name="query"></param>
        /// <param name="sqlParameters"></param>
        /// <returns></returns>
        protected StringBuilder QueryTranslater(Query query, out SqlParameter[] sqlParameters)
        {
            // Thin protected entry point. The translation itself, including parameter naming and
            // the And/Or grouping, happens in GetQuerySqlStr.
            return GetQuerySqlStr(query, out sqlParameters);
        }
        #endregion

        #region GetCriterionSql
        /// <summary>
        /// Shared by every DAL of the same T. It is used only to pick a numeric suffix from 0 to 99
        /// when a parameter name is already taken.
        /// </summary>
        private static Random random = new Random();
        /// <summary>
        /// 准则实现
        /// </summary>
        /// <param name="propertyName"></param>
        /// <param name="criteriaOperator"></param>
        /// <param name="value"></param>
        /// <param name="sqlParameters"></param>
        /// <returns></returns>
        private StringBuilder GetCriterionSql(string propertyNameInDB, Criterion.CriteriaOperator criteriaOperator, object value, ref List<SqlParameter> sqlParameters)
        {
            string paramName = propertyNameInDB;
            // The test is a case-insensitive prefix match, so it also catches the numbered names
            // that In and Between produce. Example: a second criterion on Age finds @Age already
            // in the list and retries with a name such as @Age37. A column whose name merely
            // starts with an earlier one, such as AgeGroup after Age1, is renamed the same way.
            while (sqlParameters.Exists(param => param.ParameterName.StartsWith("@" + paramName, StringComparison.OrdinalIgnoreCase)))//in和between的参数名带序号
            {
                int suffix = random.Next(100);
                paramName = propertyNameInDB + suffix;//加后缀 save时，会解决这个重名的问题
            }
            // The builder starts with the bare column, and each operator appends its comparison
            // after it. LessOrNull and NotEqualORNull also wrap the fragment in parentheses.
            StringBuilder sqlStr = new StringBuilder(propertyNameInDB);
            // A null value, or one that converts to an empty string, yields an empty fragment and
            // no parameter. GetQuerySqlStr then skips the criterion entirely, so the query is not
            // narrowed by it.
            if (value == null || Convert.ToString(value) == "") //过滤掉条件的空参数
            { sqlStr.Length = 0; }
            else
            {
                #region for
                switch (criteriaOperator)
                {
                    case Criterion.CriteriaOperator.Equal://等于

                        // Example: column Status with value 2 gives "Status = @Status", and the
                        // parameter is added after the switch.
                        sqlStr.Append(" = @" + paramName);
                        break;
                    case Criterion.CriteriaOperator.GreaterOrEqual://大于等于

                        sqlStr.Append(" >= @" + paramName);
                        break;
                    // Despite its name, this operator emits a strict greater-than.
                    case Criterion.CriteriaOperator.GreaterThanEqual://大于
                        sqlStr.Append(" > @" + paramName);
                        break;
                    // The wildcard comes before the value, so the column must end with it.
                    // Example: value "abc" matches "xxabc" but not "abcx".
                    case Criterion.CriteriaOperator.Right_Matched://右匹配
                        sqlStr.Append(" like '%'+@" + paramName);
                        break;

                    case Criterion.CriteriaOperator.Right_NotMatched://右不匹配
                        sqlStr.Append(" not like '%'+@" + paramName);
                        break;
                    case Criterion.CriteriaOperator.LessOrEqual://小于等于

                        sqlStr.Append(" <= @" + paramName);
                        break;
                    // Despite its name, this operator emits a strict less-than.
                    case Criterion.CriteriaOperator.LessThanEqual://小于

                        sqlStr.Append(" < @" + paramName);
                        break;
                    case Criterion.CriteriaOperator.LessOrNull://小于或为空
                        // The opening parenthesis goes before the column name already in the
                        // builder. This keeps the inner "or" from binding to the surrounding And
                        // chain. Example: "(Age < @Age or Age is null )".
                        sqlStr.Insert(0, "(");
                        sqlStr.Append(" < @" + paramName + " or " + propertyNameInDB + " is null )");
                        break;
                    case Criterion.CriteriaOperator.NotEqualORNull://不等于或为空
                        // Wrapped in parentheses for the same reason as LessOrNull: the or-is-null
                        // branch must stay inside this one criterion.
                        sqlStr.Insert(0, "(");
                        sqlStr.Append(" != @" + paramName + " or " + propertyNameInDB + " is null )");
                        break;
                    case Criterion.CriteriaOperator.Middle_Matched://中匹配
                        // Wildcards on both sides, so the column only has to contain the value
                        // anywhere.
                        sqlStr.Append(" like '%'+@" + paramName + "+'%'");
                        break;
                    case Criterion.CriteriaOperator.NotEqual://不等于

                        sqlStr.Append(" != @" + paramName);
                        break;
                    case Criterion.CriteriaOperator.Left_Matched://左匹配

                        // The wildcard comes after the value, so the column must start with it.
                        // Example: "ab" matches "abc".
                        sqlStr.Append(" like @" + paramName + "+'%'");
                        break;
                    case Criterion.CriteriaOperator.Between:
                        // Uses two names, paramName with suffix 1 and suffix 2. Their values come
                        // from the RangeBase's Min and Max, which are added after the switch.
                        sqlStr.Append(" between @" + paramName + "1 and @" + paramName + "2");
                        break;
                    case Criterion.CriteriaOperator.EqualNull://等于Null
                        // The value is converted to bool. True emits "is null" and false emits "is
                        // not null", and neither case adds a parameter.
                        if (Convert.ToBoolean(value))//1为判空
                        { sqlStr.Append(" is null "); }
                        else
                        { sqlStr.Append(" is not null "); }
                        break;
                    // In and NotIn share the same code. NotIn only inserts the word "not" before
                    // the list.
                    case Criterion.CriteriaOperator.In:
                    case Criterion.CriteriaOperator.NotIn:
                        if (criteriaOperator == Criterion.CriteriaOperator.NotIn)
                            sqlStr.Append(" not");
                        sqlStr.Append(" in (");
                        int i = 1;
                        // The value must be enumerable. Each item gets a numbered parameter
                        // starting at 1 and is added to the list right away. Example: Age with
                        // {3,5} gives "Age in (@Age1,@Age2".
                        foreach (var item in (IEnumerable)value)
                        {
                            sqlStr.Append("@" + paramName + i + ",");
                            sqlParameters.Add(new SqlParameter("@" + paramName + i++, item));
                        }
                        // If nothing was appended after the opening parenthesis, the collection
                        // was empty.
                        if (sqlStr[sqlStr.Length - 1] != '(')//非空列表
                        {
                            // Drops the trailing comma and closes the list.
                            sqlStr = sqlStr.Remove(sqlStr.Length - 1, 1).Append(")");//in(a,b,c)
                        }
                        else
                        {
                            // The constant predicate replaces the whole fragment, column name
                            // included, so an empty list still produces valid SQL.
                            sqlStr = new StringBuilder(criteriaOperator == Criterion.CriteriaOperator.NotIn ? " 1 = 1 " : " 1 = 2 ");//空列表：not in 全部满足，in 全不满足
                        }
                        break;
                    default:

                        break;
                }
                #endregion
                // In and NotIn have already added their parameters inside the loop, and EqualNull
                // needs none. Only the remaining operators add parameters here.
                if (criteriaOperator != Criterion.CriteriaOperator.In && criteriaOperator != Criterion.CriteriaOperator.NotIn && criteriaOperator != Criterion.CriteriaOperator.EqualNull)
                    //value为null时，不把参数加入参数列表，否则更新时会报错
                    if (criteriaOperator != Criterion.CriteriaOperator.Between)
                        sqlParameters.Add(new SqlParameter("@" + paramName, value) { Value = value == null ? DBNull.Value : value });
                    else
                    {
                        // Between requires a RangeBase. Any other value type fails this cast with
                        // InvalidCastException.
                        RangeBase range = (RangeBase)value;
                        // A null bound is sent as DBNull.
                        sqlParameters.Add(new SqlParameter("@" + paramName + "1", range.Min) { Value = range.Min == null ? DBNull.Value : range.Min });
                        sqlParameters.Add(new SqlParameter("@" + paramName + "2", range.Max) { Value = range.Max == null ? DBNull.Value : range.Max });
                    }
            }
            return sqlStr;
        }
        #endregion

        /// <summary>
        /// 映射转换
        /// </summary>
        /// <param name="BussinessName"></param>
        /// <returns></returns>
        protected string TranslateToDBColumn(string BussinessName)
        {
            // A null or empty business name is rejected before any lookup.
            if (string.IsNullOrEmpty(BussinessName)) throw new ApplicationException("业务名不能为NULL或空串");
            // The Hashtable indexer returns null for a missing key, so names that were never
            // mapped come back unchanged.
            string phsicalProName = DAL<T>.BizNameAndPhisicalName[BussinessName] == null ? null : DAL<T>.BizNameAndPhisicalName[BussinessName].ToString();
            // A mapping to an empty string is treated like no mapping. Example: a name mapped to
            // "" is used as the column name itself.
            if (phsicalProName == null || phsicalProName == "") { phsicalProName = BussinessName; }
            return phsicalProName;
        }
        /// <summary>
        /// 业务属性 和 物理属性 的映射
        /// </summary>
        /// <param name="bussinessName"></param>
        /// <param name="phisicalName"></param>
        protected void Map(string bussinessName, string phisicalName)
        {
            // Adds the mapping on first use and overwrites it afterwards. The table is static, so
            // a mapping made by one instance affects every DAL of the same T.
            if (DAL<T>.BizNameAndPhisicalName[bussinessName] == null)
            {
                DAL<T>.BizNameAndPhisicalName.Add(bussinessName, phisicalName);
            }
            else
            {
                DAL<T>.BizNameAndPhisicalName[bussinessName] = phisicalName;
            }
        }
        /// <summary>
        /// 逻辑组转Sql Where条件
        /// </summary>
        /// <param name="query"></param>
        /// <param name="sqlParameters"></param>
        /// <returns></returns>
        protected StringBuilder GetQuerySqlStr(Query query, out SqlParameter[] sqlParameters)
        {

            // One list serves both the And and the Or criteria. This lets GetCriterionSql's
            // name-clash check see every parameter created so far in this query.
            List<SqlParameter> paramList = new List<SqlParameter>();
            StringBuilder queryStrAndSection = new StringBuilder("");
            #region 按1=1 and…格式组装Sql
            // Each surviving And criterion becomes " And <fragment>", so a non-empty result starts
            // with " And". The statement builders prefix it with "where 1 = 1".
            foreach (var criterToQuery in query.AndCriterias)
            {
                string columnInDB = TranslateToDBColumn(criterToQuery.propertyName);
                StringBuilder oneCriteriaSql = GetCriterionSql(columnInDB, criterToQuery.criteriaOperator, criterToQuery.value, ref paramList);
                if (oneCriteriaSql.Length != 0)
                {
                    queryStrAndSection.Append(" And " + oneCriteriaSql);
                }
            }

            // The Or group is seeded with an always-false term eight characters long. Appended "
            // Or x" terms then decide the group by themselves.
            StringBuilder querySubSectionOfOr = new StringBuilder(" 1 != 1 ");
            foreach (var criterToQuery in query.OrCriterias)
            {
                string columnInDB = TranslateToDBColumn(criterToQuery.propertyName);
                StringBuilder oneCriteriaSql = GetCriterionSql(columnInDB, criterToQuery.criteriaOperator, criterToQuery.value, ref paramList);
                if (oneCriteriaSql.Length != 0)
                {
                    querySubSectionOfOr.Append(" Or " + oneCriteriaSql);
                }
            }
            // Longer than the seed means at least one Or fragment was appended. Otherwise the Or
            // group is left out entirely.
            if (querySubSectionOfOr.Length > 8)
            {
                // The query's QueryOperator text is placed in front of the parenthesized group.
                // Example: " And ( 1 != 1  Or Name = @Name) ". Callers check whether the whole
                // string starts with "or" to choose 1 = 1 or 1 != 1 as the first term.
                querySubSectionOfOr.Insert(0, " " + query.QueryOperator + " (").Append(") ");
                queryStrAndSection.Append(querySubSectionOfOr);
            }
            // The parameters are returned in the order they were created: all And criteria first,
            // then all Or criteria.
            sqlParameters = paramList.ToArray();
            #endregion
            return queryStrAndSection;
        }
        #endregion


        #region 数据实体 Reader To List 实现 Reader To Entities
        /// <summary>
        /// 获取第一条数据
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        private T GetEntity(SqlDataReader reader, bool needRead)
        {
            // The non-generic form simply fixes TEntity to T.
            return GetEntity<T>(reader, needRead);
        }
        private TEntity GetEntity<TEntity>(SqlDataReader reader, bool needRead) where TEntity : IEntity, new()
        {
            // The instance is created up front and is only returned if a row was actually mapped
            // into it.
            TEntity TableRecord = new TEntity();
            bool hasData = false;
            Type type;
            bool isFirst = true;
            PropertyInfo[] propertyInfos = EntityProperties.GetPropertiesFromType(TableRecord.GetType());
            List<string> names = new List<string>();
            // With needRead false, the caller has already advanced the reader and the current row
            // is mapped. With true, this method reads one row itself and returns default when
            // there is none.
            if (!needRead || reader.Read())
            {
                if (isFirst)
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        // The result's column names are collected so that properties with no
                        // matching column can be skipped instead of throwing on the reader lookup.
                        names.Add(reader.GetName(i));
                    }
                    isFirst = false;
                }
                hasData = true;
                foreach (var prop in propertyInfos)
                {
                    // The read path skips only properties marked with ExtendAttribute. The write
                    // paths in this class skip any property that has any custom attribute.
                    if (prop.GetCustomAttributes(typeof(ExtendAttribute), true).Length == 0)//不为扩展属性(非数据库映射的属性)
                    {

                        string columnName = TranslateToDBColumn(prop.Name);
                        // The match is case-insensitive. Properties absent from the result, for
                        // example when only some propertyNames were selected, keep their default
                        // values.
                        if (names.Exists(name => name.ToLower() == columnName.ToLower()))
                        {
                            // DBNull leaves the property at its default instead of trying a
                            // conversion.
                            if (reader[columnName] != DBNull.Value)
                            {
                                type = prop.PropertyType;

                                // Nullable properties are converted to their underlying type,
                                // which assigns fine to the Nullable property.
                                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
                                {
                                    type = type.GetGenericArguments()[0];
                                }
                                if (type.IsEnum)
                                {
                                    // Enum columns are read as integers and turned into the enum
                                    // value. Example: a stored 2 becomes the enum member with
                                    // value 2.
                                    object val = Enum.ToObject(type, Convert.ToInt32(reader[columnName]));
                                    prop.SetValue(TableRecord, val, null);
                                }
                                else
                                {
                                    // Convert.ChangeType handles widening and narrowing between
                                    // the database type and the property type, such as a decimal
                                    // column into a double property.
                                    prop.SetValue(TableRecord, Convert.ChangeType(reader[columnName], type), null);
                                }
                            }
                        }
                    }
                }
            }
            // No row was read. The caller gets default(TEntity), which is null for class entities.
            if (!hasData)
                return default(TEntity);
            return TableRecord;
        }
        /// <summary>
        /// 读取一条数据
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        private T GetEntity(SqlDataReader reader)
        {
            // Reads the next row itself, so it returns the first row of the current result set or
            // default when there is none.
            return GetEntity(reader, true);
        }
        /// <summary>
        /// 读取多条实体
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        private IList<T> GetEntities(SqlDataReader reader)
        {
            IList<T> lst = new List<T>();
            // Each Read moves to the next row, and GetEntity is told not to read again so that it
            // maps the current row.
            while (reader.Read())
            {
                lst.Add(GetEntity(reader, false));
            }
            return lst;
        }
        private IList<TEntity> GetEntities<TEntity>(SqlDataReader reader) where TEntity : IEntity, new()
        {
            IList<TEntity> lst = new List<TEntity>();
            while (reader.Read())
            {
                lst.Add(GetEntity<TEntity>(reader, false));
            }
            return lst;
        }

        /// <summary>
        /// 返回单个实体
        /// </summary>
        /// <param name="cmdType"></param>
        /// <param name="cmdText"></param>
        /// <param name="timeout"></param>
        /// <param name="commandParameters"></param>
        /// <returns></returns>
        protected T FindEntity(CommandType cmdType, string cmdText, int? timeout = null, params SqlParameter[] commandParameters)
        {
            // Reads only the first row of the first result set. It suits single-select commands
            // such as the one from GetSqlFindById, which has no leading count statement.
            SqlDataReader reader = SqlHelper.ExecuteReader(connectionString, CommandType.Text, cmdText, timeout, commandParameters);
            try
            {
                return GetEntity(reader);
            }
            catch
            {
                throw;
            }
            finally
            {
                // The reader is closed whether mapping succeeded or threw.
                reader.Close();
            }
        }

        private IList<T> FindEntities(out int total, CommandType cmdType, string cmdText, int? timeout = null, params SqlParameter[] commandParameters)
        {
            return FindEntities<T>(out total, cmdType, cmdText, timeout, commandParameters);
        }
        private IList<TEntity> FindEntities<TEntity>(out int total, CommandType cmdType, string cmdText, int? timeout = null, params SqlParameter[] commandParameters) where TEntity : IEntity, new()
        {
            // Text commands must come from the GetSql* builders or follow the same shape: a
            // single-value count result set first, then the rows.
            SqlDataReader reader = SqlHelper.ExecuteReader(connectionString, cmdType, cmdText, timeout, commandParameters);
            try
            {
                total = 0;
                if (cmdType == CommandType.Text)
                {
                    // Reads the count statement's single row. It is cast straight to int, which
                    // matches what count(1) returns.
                    reader.Read();
                    total = (int)reader[0];
                    // Moves past the count result set to the row result set.
                    reader.NextResult();
                }
                IList<TEntity> result = GetEntities<TEntity>(reader);
                // Stored procedures return no count result set, so the total is just the number of
                // rows mapped.
                if (cmdType == CommandType.StoredProcedure)
                    total = result.Count;
                return result;
            }
            catch
            {
                throw;
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// Discards the total, but a text command must still begin with the count result set
        /// because FindEntities reads it.
        /// </summary>
        private IList<T> FindEntities(string commandText, CommandType cmdType, int? timeout = null, params SqlParameter[] commandParameters)
        {
            int total;
            return FindEntities(out total, cmdType, commandText, timeout, commandParameters);
        }
        private IList<TEntity> FindEntities<TEntity>(string commandText, CommandType cmdType, int? timeout = null, params SqlParameter[] commandParameters) where TEntity : IEntity, new()
        {
            int total;
            return FindEntities<TEntity>(out total, cmdType, commandText, timeout, commandParameters);
        }
        #endregion


        #region SQL语句生成 Entity To sql


        #region SQL构造
        /// <summary>
        /// 构造Select SQL的列语句模块
        /// </summary>
        /// <param name="columns"></param>
        /// <returns></returns>
        private StringBuilder GetColumnsSqlStrPart(string viewName, IEnumerable<string> propertyNames = null)
        {
            // With property names, each one is mapped to its column and the list is joined with
            // commas. Example: ["Name","Age"] with Age mapped to age_years gives "Name,age_years".
            // Without names, every column the catalog lists for the object is selected.
            StringBuilder columnsSql = new StringBuilder("");
            if (propertyNames != null)
            {
                foreach (var propName in propertyNames)
                {
                    columnsSql.Append(TranslateToDBColumn(propName) + ",");
                }
                // Removes the comma left after the last column. An empty propertyNames list leaves
                // nothing to remove and throws ArgumentOutOfRangeException.
                columnsSql = columnsSql.Remove(columnsSql.Length - 1, 1);
            }
            else
            {
                IEnumerable<string> columns = GetColumnNameFromSchema(viewName);
                columnsSql.Append(String.Join(",", columns));
            }
            return columnsSql;
        }
        /// <summary>
        /// 获取查询全部的Sql
        /// </summary>
        /// <param name="TableName">表名</param>
        /// <returns></returns>
        private StringBuilder GetSqlFindAll(string tableName, IEnumerable<string> propertyNames = null, string orderBy = "id asc", bool distinct = false)
        {
            // Columns are resolved from the bare name before the lock hint is added, because the
            // catalog lookup needs the plain object name.
            StringBuilder columnsSql = GetColumnsSqlStrPart(tableName, propertyNames);
            tableName = GetTableNameWithReadType(tableName);
            StringBuilder sql = new StringBuilder();
            string distinctKeyWord = distinct ? "distinct " : "";
            // With DISTINCT the rows are ordered by the selected columns. SQL Server requires
            // ORDER BY items to appear in the select list when DISTINCT is used.
            if (distinct)
            {
                orderBy = columnsSql.ToString();//distinct时按所选列排序
                // The count covers distinct rows, so it matches the number of rows the second
                // statement can return.
                sql.Append("select count(1) from (select distinct " + columnsSql + " from " + tableName + ") as selectDistinctCount;");
            }
            else
                sql.Append("select count(1) from " + tableName + ";");
            // This second statement is what FindEntities maps after it reads the count.
            sql.Append("select " + distinctKeyWord + columnsSql + " from " + tableName + " order by " + orderBy + ";");
            return sql;
        }

        /// <summary>
        /// 获取指定范围内的数据
        /// </summary>
        /// <returns></returns>
        private StringBuilder GetSqlFindAll(string tableName, int index, int count, IEnumerable<string> propertyNames = null, string orderBy = "id asc", bool distinct = false)
        {
            StringBuilder columnsSql = GetColumnsSqlStrPart(tableName, propertyNames); //构造列活动模块
            tableName = GetTableNameWithReadType(tableName);

            StringBuilder sql = new StringBuilder();
            string distinctKeyWord = distinct ? "distinct " : "";
            if (distinct)
            {
                orderBy = columnsSql.ToString();//distinct时按所选列排序
                sql.Append("select count(1) from (select distinct " + columnsSql + " from " + tableName + ") as selectDistinctCount;");
            }
            else
                sql.Append("select count(1) from " + tableName + ";");
            // Rows are numbered from 1 in orderBy order, and the window index..index+count-1 is
            // inclusive. Example: index 11 with count 10 selects rows 11 to 20. A count of 0 gives
            // "between 1 and 0", so no rows come back while the count statement still reports the
            // total.
            sql.Append("select " + distinctKeyWord + columnsSql + " from (select row_number() over(order by " + orderBy + ") as rownum," + columnsSql + " from " + tableName + " ) as a where rownum between "
                      + index + " and " + (index + count - 1) + " order by " + orderBy + ";");
            return sql;
        }

        /// <summary>
        /// 构造按ID查询的SQl
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <param name="id">ID</param>
        /// <returns></returns>
        private StringBuilder GetSqlFindById(string tableName, int id, IEnumerable<string> propertyNames = null)
        {
            StringBuilder columnsSql = GetColumnsSqlStrPart(tableName, propertyNames);
            tableName = GetTableNameWithReadType(tableName);
            // The id is an int, so it is placed directly in the text as a number.
            return new StringBuilder("select " + columnsSql + " from " + tableName + " where id = " + id);
        }
        /// <summary>
        /// 构造按条件查询的SQL
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <param name="queryStr">查询语句</param>
        /// <returns></returns>
        private StringBuilder GetSqlFindByQuery(string tableName, string queryStr, IEnumerable<string> propertyNames = null, string orderBy = "", bool distinct = false)
        {
            StringBuilder columnsSql = GetColumnsSqlStrPart(tableName, propertyNames);//构造列
            tableName = GetTableNameWithReadType(tableName);
            // queryStr starts with " And ..." or is empty, so "1 = 1" keeps the And chain valid
            // and an empty filter selects all rows.
            string firstSectionOfWhereBaseExpression = " = "; //构造查询模板
            // When only an Or group is present and it was prefixed with Or, the first term becomes
            // "1 != 1" so that the Or group alone decides.
            if (queryStr.Trim().ToLower().StartsWith("or"))
            {
                firstSectionOfWhereBaseExpression = " != ";
            }
            string distinctKeyWord = "";
            if (distinct)
            {
                distinctKeyWord = "distinct ";
                // Only a non-empty order is replaced by the selected columns. An empty orderBy
                // stays empty and no ORDER BY is emitted.
                if (!string.IsNullOrEmpty(orderBy))
                {
                    orderBy = columnsSql.ToString();
                }
            }
            StringBuilder sql = new StringBuilder();
            if (distinct)
            {
                sql.Append("select count(1) from (select distinct " + columnsSql + " from " + tableName + " where 1 " +
                        firstSectionOfWhereBaseExpression +
                        " 1" + queryStr + ") as selectDistinctCount;");
            }
            else
            {
                // Both statements use the same WHERE text and the same parameters, so the count
                // matches the unpaged rows.
                sql.Append("select count(1) from " + tableName + " where 1 " +
                        firstSectionOfWhereBaseExpression +
                        " 1" + queryStr + ";");
            }
            // The ORDER BY clause is added only when an order was supplied.
            if (!string.IsNullOrEmpty(orderBy))
                orderBy = " order by " + orderBy;
            sql.Append("select " + distinctKeyWord + columnsSql + " from " + tableName + " where 1 " +
                        firstSectionOfWhereBaseExpression +
                        " 1" + queryStr + orderBy + ";");
            return sql;
        }
        /// <summary>
        /// 组装查询求和语句
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="queryString"></param>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        private StringBuilder GetSqlSumByQuery(string tableName, string queryString, string propertyName)
        {
            // Sums a single mapped column. There is no count statement, so the result is read with
            // ExecuteScalar.
            StringBuilder columnsSql = GetColumnsSqlStrPart(tableName, new string[] { propertyName });
            tableName = GetTableNameWithReadType(tableName);
            string firstSectionOfWhereBaseExpression = " = "; //构造查询模板
            // Uses the same first-term rule as the find builders, so a Sum with a given Query
            // filters the same rows as a FindBy with it.
            if (queryString.Trim().ToLower().StartsWith("or"))
            {
                firstSectionOfWhereBaseExpression = " != ";
            }
            StringBuilder sql = new StringBuilder();
            sql.Append("select sum(" + columnsSql + ") from " + tableName + " where 1 " +
                    firstSectionOfWhereBaseExpression +
                    " 1" + queryString + ";");
            return sql;
        }
        /// <summary>
        /// 按条件查询带排序的SQL
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="queryStr"></param>
        /// <param name="orderby"></param>
        /// <param name="index"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        private StringBuilder GetSqlFindByQuery(string tableName, string queryStr, string orderby, int index, int count, IEnumerable<string> propertyNames = null, bool distinct = false)
        {
            StringBuilder columnsSql = GetColumnsSqlStrPart(tableName, propertyNames);
            tableName = GetTableNameWithReadType(tableName);
            string firstSectionOfWhereBaseExpression = " = "; //构造查询模板
            if (queryStr.Trim().ToLower().StartsWith("or"))
            {
                firstSectionOfWhereBaseExpression = " != ";
            }
            // Unlike the unpaged overload, the order here stays as given even with distinct.
            string distinctKeyWord = distinct ? "distinct " : "";
            StringBuilder sql = new StringBuilder();
            if (distinct)
                sql.Append("select count(1) from (select distinct " + columnsSql + " from " + tableName + " where 1 " +
                        firstSectionOfWhereBaseExpression +
                        " 1" + queryStr + ") as selectDistinctCount;");
            else
                sql.Append("select count(1) from " + tableName + " where 1 " +
                        firstSectionOfWhereBaseExpression +
                        " 1" + queryStr + ";");
            // The order text is joined to "order by" with no space of its own. GetOrderSqlStr
            // supplies strings that begin with a space. The numbered window uses the same
            // inclusive range as the unpaged GetSqlFindAll, with the filter applied before
            // numbering.
            sql.Append("select " + distinctKeyWord + columnsSql + " from (select row_number() over(order by" + orderby + ") as rownum," + columnsSql + " from " + tableName + " where 1 " +
                            firstSectionOfWhereBaseExpression +
                            " 1" + queryStr + ") as a where rownum between " + index + " and " + (index + count - 1) + ";");
            return sql;
        }

        /// <summary>
        /// 构造查询前几条数据的SQL
        /// </summary>
        /// <param name="queryStr"></param>
        /// <param name="queryStr"></param>
        /// <param name="queryStr"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        private StringBuilder GetSqlFindByQuery(string tableName, string queryStr, string orderby, int count, IEnumerable<string> propertyNames = null)
        {
            // This top-N form takes no distinct option.
            StringBuilder columnsSql = GetColumnsSqlStrPart(tableName, propertyNames);

            tableName = GetTableNameWithReadType(tableName);
            string firstSectionOfWhereBaseExpression = " = "; //构造查询模板
            if (queryStr.Trim().ToLower().StartsWith("or"))
            {
                firstSectionOfWhereBaseExpression = " != ";
            }
            StringBuilder sql = new StringBuilder();
            sql.Append("select count(1) from " + tableName + " where 1 " +
                        firstSectionOfWhereBaseExpression +
                        " 1" + queryStr + ";");
            // Emits top N with the same filter as the count statement. The order text again
            // depends on the leading space from GetOrderSqlStr.
            sql.Append("select top " + count + " " + columnsSql + " from " + tableName + " where 1 " +
                        firstSectionOfWhereBaseExpression +
                        " 1" + queryStr + " order by" + orderby + ";");
            return sql;
        }



        private string GetTableNameWithReadType(string tableName)
        {
            // ReadPast adds readpast, which skips rows locked by other sessions. ReadUnlock adds
            // nolock, which reads without taking shared locks. Any other ReadType leaves the name
            // unchanged.
            if (ReadType == Enum_ReadType.ReadPast)
            {
                tableName += " with(readpast)";
            }
            else if (ReadType == Enum_ReadType.ReadUnlock)
            {
                tableName += " with(nolock)";
            }
            return tableName;
        }
        #region 字段

        /// <summary>
        /// Keyed by the exact object name passed in. Entries are never removed, so columns added to
        /// a table after its first lookup are not seen until the process restarts.
        /// </summary>
        private static ConcurrentDictionary<string, ICollection<string>> schemaColumns = new ConcurrentDictionary<string, ICollection<string>>();//多线程同时填充缓存
        /// <summary>
        /// Static in a generic class, so there is one map per closed DAL&lt;T&gt;, shared by every
        /// instance for that T.
        /// </summary>
        private static Hashtable BizNameAndPhisicalName = new Hashtable();
        /// <summary>
        /// Add_Base divides this limit by the number of inserted properties to size each batch.
        /// Example: 7 properties allows 299 entities per batch.
        /// </summary>
        private static int maxParameters = 2098;//SQL Server 一次最多2100个参数，sp_executesql自身占两个

        /// <summary>
        /// 按表名或视图名查表名和视图名
        /// </summary>
        /// <param name="SchemaName"></param>
        /// <returns></returns>
        private IEnumerable<string> GetColumnNameFromSchema(string SchemaName)
        {
            ICollection<string> colList;
            // Concurrent misses for the same name may each query the catalog. The indexer
            // assignment keeps whichever list is stored last.
            if (schemaColumns.ContainsKey(SchemaName))
            {
                colList = schemaColumns[SchemaName];
            }
            else
            {
                // Throws ObjectDoesNotExistException for an unknown name before the column query
                // runs, so the cache only ever holds existing objects.
                CheckTableOrViewExist(SchemaName);
                colList = new List<string>();
                // Looks among user tables and views with this name. The name must be bare, with no
                // schema prefix or lock hint, or it will not match.
                using (SqlDataReader schemeDataReader = SqlHelper.ExecuteReader(connectionString, CommandType.Text, "select name from syscolumns where id=(select max(id) from sysobjects where " +
                        "name=@name and (xtype='u' or xtype='v'))", null, new SqlParameter("@name", SchemaName)))
                {
                    while (schemeDataReader.Read())
                    {
                        colList.Add(schemeDataReader[0].ToString());
                    }
                    schemeDataReader.Close();
                }
                // The indexer assignment tolerates another thread having stored the same key
                // first.
                schemaColumns[SchemaName] = colList;
            }
            return colList;
        }
        /// <summary>
        /// 检查表或视图是否存在
        /// </summary>
        private void CheckTableOrViewExist(string tableNameOrViewName)
        {

            // Counts user tables and views with this exact name. Zero means the object does not
            // exist.
            int existValue = Convert.ToInt32(SqlHelper.ExecuteScalar(connectionString, CommandType.Text, "select count(*) from sysobjects where name = @name and (xtype='U' or xtype ='V')", new SqlParameter("@name", tableNameOrViewName)));
            if (existValue == 0)
            {
                throw new ObjectDoesNotExistException("未找到名为" + tableNameOrViewName + "表或视图");
            }
        }

        #endregion

        /// <summary>
        /// 构造Remove Sql
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        private StringBuilder GetRemoveSql(string tableName, int id)
        {
            // The int id is placed as a literal, so this statement needs no parameters.
            return new StringBuilder("delete from " + tableName + " where id = " + id);
        }
        private string GetRemoveSql(string tableName, Query query, out SqlParameter[] sqlParameters)
        {
            string queryStrAndSection = GetQuerySqlStr(query, out sqlParameters).ToString();
            // An empty criteria set yields "where 1 = 1", and that deletes every row. Criteria
            // whose values are null or empty are dropped in the same way as in reads.
            return ("delete from " + tableName + " where 1 " + (queryStrAndSection.Trim().ToLower().StartsWith("or") ? "!=" : "=") + " 1" + queryStrAndSection + "");//只有Or条件时以1 != 1起始，与查询一致
        }
        /// <summary>
        /// 构造更新字符串
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="tableName"></param>
        /// <param name="noSqlParameter">是否不使用Sql参数，用于某些情况 此种情况特指在更新实体跨复杂功能页时， 页面点保存前后用同一个实体对象的保存 引起的"只有在没有实例对象定义的情况下，参数@paramName的声明才有效"异常（原因是之前已执行过更新）</param>
        /// <returns></returns>

        private StringBuilder GetSaveSQL(T entity, string tableName, out SqlParameter[] sqlParameters, Query query = null, bool noSqlParameter = false)
        {
            // Builds one "update ... set col=..., ..." statement for a single entity, followed by
            // a WHERE on its Id or on the given query.
            StringBuilder columnsSql = new StringBuilder("update " + tableName + " set ");
            object val = new object();
            PropertyInfo[] propertyInfos = EntityProperties.GetPropertiesFromType(entity.GetType());
            Type type;
            bool hasColumn = false;
            string suffix = "";
            int id = 0;
            sqlParameters = null;
            List<SqlParameter> parameters = new List<SqlParameter>();

            foreach (var column in propertyInfos)
            {
                // Any custom attribute excludes the property, not just ExtendAttribute as on the
                // read path.
                if (column.GetCustomAttributes(true).Length == 0)
                {
                    val = column.GetValue(entity, null);
                    type = column.PropertyType;
                    // Null properties are left out of the set list, so null means "leave
                    // unchanged". A column cannot be cleared to NULL through this path.
                    if (val != null)
                    {
                        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
                        {
                            type = type.GetGenericArguments()[0];
                        }
                        // The Id property, matched with exact case, is never updated. Its value is
                        // kept for the WHERE clause.
                        if (column.Name != "Id")
                        {
                            if (type.IsEnum)
                            {
                                // Unboxing works for enums whose underlying type is int. Other
                                // underlying types throw InvalidCastException here.
                                val = (int)val;
                            }
                            // The first column gets no separator, and every later one is preceded
                            // by ", ".
                            if (!hasColumn)
                                hasColumn = true;
                            else
                                columnsSql.Append(", ");
                            if (noSqlParameter)
                            {
                                // Strings, dates and chars are quoted. Numbers and bools are
                                // written bare.
                                if (type == typeof(string) || type == typeof(DateTime) || type == typeof(char))
                                {
                                    suffix = "'";
                                }
                                else
                                {
                                    suffix = "";
                                }
                                // Example: true becomes 1, a DateTime becomes a value like
                                // 2000-01-02T03:04:05.000, and 1.5 stays "1.5" whatever the thread
                                // culture. SQL Server reads this ISO form the same way under any
                                // language or DATEFORMAT setting.
                                string literal = val is bool ? ((bool)val ? "1" : "0") : val is DateTime ? ((DateTime)val).ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture) : Convert.ToString(val, CultureInfo.InvariantCulture);//与区域设置无关的T-SQL字面量
                                if (suffix == "'")
                                    literal = literal.Replace("'", "''");
                                columnsSql.Append(TranslateToDBColumn(column.Name) + "=" + suffix + literal + suffix);
                            }
                            else
                            {
                                // A fresh GUID suffix makes each parameter name unique. Save_Base
                                // can then put many updates for the same column into one batch
                                // without duplicate declarations.
                                string suffix2 = Guid.NewGuid().ToString("N");
                                columnsSql.Append(TranslateToDBColumn(column.Name) + "=@" + column.Name + suffix2);
                                parameters.Add(new SqlParameter("@" + column.Name + suffix2, val) { Value = val == null ? DBNull.Value : val });
                            }
                        }
                        else
                        {
                            // Taken from the Id property for the default WHERE. If Id is null it
                            // stays 0.
                            id = (int)val;
                        }
                    }
                }
            }

            // With no non-null, non-Id properties there is nothing to set. The builder is emptied,
            // and the callers skip execution.
            if (hasColumn)
            {
                List<SqlParameter> paramTo = new List<SqlParameter>();
                paramTo.AddRange(parameters);
                if (query == null)
                    columnsSql.Append(" where id = " + id);
                else
                {
                    SqlParameter[] paramFrom;
                    StringBuilder queryStrAndSection = GetQuerySqlStr(query, out paramFrom);
                    // The query's condition parameters follow the value parameters in the same
                    // array.
                    paramTo.AddRange(paramFrom);
                    // Applies the same "or"-prefix rule as the reads, so Save with a Query updates
                    // the rows that FindBy with that Query would return.
                    columnsSql.Append(queryStrAndSection.ToString().Trim().ToLower().StartsWith("or") ? " where 1!=1 " : " where 1=1 ").Append(queryStrAndSection);
                }
                // sqlParameters is assigned only here. When nothing was set it stays null.
                sqlParameters = paramTo.ToArray();

            }
            else
            {
                columnsSql.Length = 0;
            }
            return columnsSql;
        }

        /// <summary>
        /// 构造创建语句
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        private StringBuilder InsertFromEntity(T entity, out SqlParameter[] sqlParameters, string tableName, bool isIdIgnore = true)
        {
            // Builds "insert into T(cols) values(@cols)" from the entity's non-null,
            // non-attributed properties, with one parameter per column named after the mapped
            // column.
            PropertyInfo[] properties = EntityProperties.GetPropertiesFromType(entity.GetType());
            // The array has one slot per property, and slots beyond those filled stay null.
            sqlParameters = new SqlParameter[properties.Length];//分配与属性等长的参数空间
            StringBuilder sql = new StringBuilder("insert into " + tableName + "(");
            StringBuilder valuesSql = new StringBuilder(" values(");
            if (!isIdIgnore)
                sql.Insert(0, "SET IDENTITY_INSERT " + tableName + " ON;");
            int i = 0;
            Type type;
            foreach (var property in properties)
            {
                if (property.GetCustomAttributes(true).Length == 0)
                {
                    object value = property.GetValue(entity, null);
                    // Null properties are skipped so that the column defaults apply. The Id
                    // property, matched case-insensitively, is skipped unless isIdIgnore is false.
                    if (value != null && !(property.Name.ToLower() == "id" & isIdIgnore))
                    //Id不能设为空，否则在update操作没传Id或Id为0（实际上是个无不要去理他具操作的空对象）时会出bug
                    {
                        type = property.PropertyType;
                        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
                        {
                            type = type.GetGenericArguments()[0];
                        }
                        if (type.IsEnum)
                        {
                            value = Convert.ToInt32(value);
                        }

                        string colName = TranslateToDBColumn(property.Name);
                        // Example: Name "a" and Age 3 give "insert into T(Name,Age)
                        // values(@Name,@Age)".
                        sqlParameters[i++] = new SqlParameter("@" + colName, value) { Value = value == null ? DBNull.Value : value };
                        sql.Append(colName + ",");
                        valuesSql.Append("@" + colName + ",");
                    }
                }
            }
            // Replaces the trailing commas of both lists with their closing parentheses before the
            // two parts are joined.
            sql.Remove(sql.Length - 1, 1);
            sql.Append(")");
            valuesSql.Remove(valuesSql.Length - 1, 1);
            valuesSql.Append(")");
            sql.Append(valuesSql);
            if (!isIdIgnore)
                sql.Append(";SET IDENTITY_INSERT " + tableName + " OFF;");
            return sql;
        }



        /// <summary>
        /// 批量创建时构造语句
        /// </summary>
        protected StringBuilder InsertFromEntity(List<T> entities, out SqlParameter[] sqlParameters, string tableName, List<PropertyInfo> valuableProperties, bool isIdIgnore = true)
        {
            // i is a running suffix across the whole batch. It increases for every property of
            // every entity, including skipped nulls, so parameter names never repeat.
            int i = 0;
            Type type;
            string colName;
            List<SqlParameter> paramList = new List<SqlParameter>();
            StringBuilder sql = new StringBuilder();
            StringBuilder sqlCol = new StringBuilder();
            StringBuilder valuesSql = new StringBuilder();
            // IDENTITY_INSERT is switched on once for the batch and off once after the last
            // insert.
            if (!isIdIgnore)
                sql.Insert(0, "SET IDENTITY_INSERT " + tableName + " ON;");
            foreach (var entity in entities)
            {
                sqlCol.Length = 0;
                valuesSql.Length = 0;
                sqlCol.Append("insert into " + tableName + "(");
                valuesSql.Append(" values(");
                // Every entity is checked against the same property list, but each insert lists
                // only its own non-null columns.
                foreach (var property in valuableProperties)
                {
                    object value = property.GetValue(entity, null);
                    if (value != null)
                    {
                        type = property.PropertyType;
                        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
                        {
                            type = type.GetGenericArguments()[0];
                        }
                        if (type.IsEnum)
                        {
                            value = Convert.ToInt32(value);
                        }

                        colName = TranslateToDBColumn(property.Name);
                        // Example: with 3 properties, the first entity uses suffixes 0 to 2 and
                        // the second uses 3 to 5, such as @Name3.
                        paramList.Add(new SqlParameter("@" + colName + i.ToString(), value) { Value = value == null ? DBNull.Value : value });
                        sqlCol.Append(colName + ",");
                        valuesSql.Append("@" + colName + i.ToString() + ",");
                    }
                    i += 1;
                }
                sqlCol.Remove(sqlCol.Length - 1, 1);
                sqlCol.Append(")");
                valuesSql.Remove(valuesSql.Length - 1, 1);
                valuesSql.Append(")");
                // Each insert is followed by its own scope_identity select. The batch therefore
                // returns one result set per entity, in entity order, for Add_Base to read.
                sql.Append(sqlCol).Append(valuesSql).Append(";").Append("select scope_identity();");
            }
            sqlParameters = paramList.ToArray();
            if (!isIdIgnore)
                sql.Append(";SET IDENTITY_INSERT " + tableName + " OFF;");
            return sql;
        }

        /// <summary>
        /// 构造存储过程所用的参数列表
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        private SqlParameter[] FromEntityToParam(T entity)
        {
            // Builds the parameter list for stored procedures: one "@column" parameter per
            // non-null, non-attributed property, named through the business-to-physical map.
            object val = new object();
            PropertyInfo[] entityProperties = EntityProperties.GetPropertiesFromType(entity.GetType());
            Type type;
            int index = 0;
            // Sized to the property count. Trailing slots stay null when properties are skipped.
            SqlParameter[] sqlParameters = new SqlParameter[entityProperties.Length];
            foreach (var property in entityProperties)
            {
                if (property.GetCustomAttributes(true).Length == 0)
                {
                    val = property.GetValue(entity, null);
                    if (val != null)
                    {
                        type = property.PropertyType;
                        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
                        {
                            type = type.GetGenericArguments()[0];
                        }
                        if (property.PropertyType.IsEnum)
                        {
                            val = (int)val;
                        }

                        sqlParameters[index++] = new SqlParameter("@" + TranslateToDBColumn(property.Name), val) { Value = val };
                    }
                }
            }
            return sqlParameters;
        }


        #endregion


        #region 基础查询方法


        /// <summary>
        /// Unpaged read of every row. The count result set is still read and then discarded.
        /// </summary>
        protected IList<T> FindAll_Base(string tableOrViewName, IEnumerable<string> propertyNames = null, bool distinct = false, int? timeOut = null)
        {
            int total;
            StringBuilder selectAllSql = GetSqlFindAll(tableOrViewName, propertyNames, distinct: distinct);
            return FindEntities(out total, CommandType.Text, selectAllSql.ToString(), timeOut);
        }

        protected IList<T> FindAll_Base(string tableOrViewName, int index, int count, ref int total, IEnumerable<string> propertyNames = null, bool distinct = false, int? timeout = null)
        {
            // Paged read. total receives the full row count from the count statement, not the page
            // size.
            StringBuilder sql = GetSqlFindAll(tableOrViewName, index, count, propertyNames, distinct: distinct);
            return FindEntities(out total, CommandType.Text, sql.ToString(), timeout);
        }
        private StringBuilder GetOrderSqlStr(Query query)
        {
            StringBuilder orderSqlBuilder = new StringBuilder("");
            // A random order uses newid(), which gives a different order on every execution.
            if (query.IsRandom)
            {
                orderSqlBuilder.Append(" newid()");
            }
            else if (query.OrderByclause == null || query.OrderByclause.Count == 0)
            {
                // Without order clauses the rows are ordered by id ascending, so the object needs
                // an id column.
                orderSqlBuilder.Append(" id asc");
            }
            else
            {
                foreach (var orderByClause in query.OrderByclause)
                {
                    // Each business name is mapped to its column. Every entry, including the
                    // first, starts with a space that the paged and top-N builders rely on.
                    // Example: [Name asc, Age desc] gives " Name asc, Age desc".
                    orderSqlBuilder.Append(" " + TranslateToDBColumn(orderByClause.PropertyName) + (orderByClause.IsAsc ? " asc" : " desc") + ",");
                }
                orderSqlBuilder.Remove(orderSqlBuilder.Length - 1, 1);

            }
            return orderSqlBuilder;
        }

        /// <summary>
        /// 通过存储过程查询
        /// </summary>
        /// <param name="spName"></param>
        /// <param name="sqlParameters"></param>
        /// <returns></returns>
        protected IList<T> FindBySP_Base(string spName, int? timeOut = null, params SqlParameter[] sqlParameters)
        {
            // No count result set is expected. The procedure's first result set is mapped
            // directly, and the reader is disposed when the using block ends.
            using (SqlDataReader reader = SqlHelper.ExecuteReader(connectionString, CommandType.StoredProcedure, spName, timeOut, sqlParameters))
            {
                return GetEntities(reader);
            }
        }


        /// <summary>
        /// 构造按编号查询的 SQL
        /// </summary>
        /// <param name="tableOrViewName"></param>
        /// <param name="query"></param>
        /// <param name="propertyNames"></param>
        /// <returns></returns>
        protected IList<T> FindBy_Base(Query query, string tableOrViewName = "", IEnumerable<string> propertyNames = null, string storageName = "", bool distinct = false, int? timeout = null)
        {
            // Exactly one of tableOrViewName and storageName must be given. That choice sets the
            // command type.
            if (tableOrViewName == "" && storageName == "")
                throw new ApplicationException("tableOrViewName和storageName不能同时为空");
            if (tableOrViewName != "" && storageName != "")
                throw new ApplicationException("tableOrViewName和storageName不能同时不为空");
            CommandType commandType = (tableOrViewName != "" ? CommandType.Text : CommandType.StoredProcedure);

            int total;
            SqlParameter[] sqlParameters;
            // The WHERE text is built in both cases, but a stored procedure receives only the
            // parameters. Its total becomes the row count.
            StringBuilder sql = QueryTranslater(query, out sqlParameters);//转译成选择条件
            StringBuilder orderSqlBuilder = GetOrderSqlStr(query);
            StringBuilder staticSql;
            if (commandType == CommandType.Text)
                staticSql = GetSqlFindByQuery(tableOrViewName, sql.ToString(), propertyNames, orderSqlBuilder.ToString(), distinct);
            else
                staticSql = new StringBuilder(storageName);

            // For text commands the count result set is read and discarded. Only the rows are
            // returned.
            return FindEntities(out total, commandType, staticSql.ToString(), timeout, sqlParameters);
        }
        protected IList<T> FindBySQL(string commandText, params SqlParameter[] sqlParameters)
        {
            SqlDataReader reader = null;
            try
            {
                // Raw SQL is mapped from its first result set directly, so it must not start with
                // a count statement.
                reader = SqlHelper.ExecuteReader(connectionString, CommandType.Text, commandText, null, sqlParameters);
                return GetEntities(reader);
            }
            catch
            {
                throw;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }

        }


        protected IList<T> FindBy_Base(Query query, int index, int count, ref int total, string tableOrViewName, IEnumerable<string> propertyNames = null, CommandType commandType = CommandType.Text, bool distinct = false, int? timeout = null)
        {
            SqlParameter[] sqlParameters;
            StringBuilder sql = QueryTranslater(query, out sqlParameters);//转译成选择条件
            string orderStr = GetOrderSqlStr(query).ToString();
            // The filter is applied before rows are numbered, so index and count select within the
            // filtered set. total is the filtered count.
            StringBuilder strCommand = GetSqlFindByQuery(tableOrViewName, sql.ToString(), orderStr, index, count, propertyNames, distinct: distinct);
            return FindEntities(out total, commandType, strCommand.ToString(), timeout, sqlParameters);
        }
        /// <summary>
        /// 构造按编号查询的 SQL
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="query"></param>
        /// <param name="topN"></param>
        /// <param name="propertyNames"></param>
        /// <returns></returns>
        protected IList<T> FindBy_Base(Query query, int count, string tableOrViewName, IEnumerable<string> propertyNames = null)
        {
            SqlParameter[] sqlParameters;
            StringBuilder sql = QueryTranslater(query, out sqlParameters);//转译成选择条件
            string orderStr = GetOrderSqlStr(query).ToString();
            // Builds a top-N statement. The wrapper reads and then drops its count.
            StringBuilder strCommand = GetSqlFindByQuery(tableOrViewName, sql.ToString(), orderStr, count, propertyNames);
            return FindEntities(strCommand.ToString(), CommandType.Text, commandParameters: sqlParameters);
        }

        /// <summary>
        /// 根据ID查询 Entity
        /// </summary>
        /// <param name="id"></param>
        /// <param name="propertyNames"></param>
        /// <returns></returns>
        protected T FindBy_Base(string tableOrViewName, int id, IEnumerable<string> propertyNames = null, int? timeout = null)
        {
            // Only the first matching row is mapped, and null is returned when the id is absent.
            StringBuilder strCommand = GetSqlFindById(tableOrViewName, id, propertyNames);
            return FindEntity(CommandType.Text, strCommand.ToString());
        }

        protected int ExecSP_Base(string spName, params SqlParameter[] sqlParameters)
        {
            // Returns whatever SqlHelper.ExecuteNonQuery reports for the procedure.
            return SqlHelper.ExecuteNonQuery(connectionString, CommandType.StoredProcedure, spName, sqlParameters, commandTimeOut: null);
        }

        #endregion
        #region 基类增删改

        /// <summary>
        /// 增加一条实体
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="tableOrStoredProcedureName"></param>
        /// <param name="command"></param>
        protected int Add_Base(T entity, string tableOrStoredProcedureName, CommandType commandType = CommandType.Text, bool isIdIgnore = true)
        {
            // Stays -1 only if no path below assigns it.
            int id = -1;
            string commandStr = "";
            SqlParameter[] parameters;
            if (commandType == CommandType.Text)
            {
                // The text path builds a parameterized insert from the entity's non-null
                // properties.
                commandStr = InsertFromEntity(entity, out parameters, tableOrStoredProcedureName, isIdIgnore).ToString();
            }
            else
            {
                commandStr = tableOrStoredProcedureName;
                SqlParameter[] parametersToCopy = FromEntityToParam(entity);
                parameters = new SqlParameter[parametersToCopy.Length + 1];
                parametersToCopy.CopyTo(parameters, 0);
                // The last slot receives the procedure's return value, which is read back as the
                // new id.
                parameters[parametersToCopy.Length] = new SqlParameter("@RETURN_VALUE", "") { Direction = ParameterDirection.ReturnValue };
            }
            if (commandType != CommandType.StoredProcedure) //Id在插入的同一批次中取得，不受其他会话的插入影响
                id = Convert.ToInt32(SqlHelper.ExecuteScalar(connectionString, CommandType.Text, commandStr + ";select scope_identity()", parameters));
            else
            {
                SqlHelper.ExecuteNonQuery(connectionString, commandType, commandStr, parameters);
                // The return value is available only after execution, from the parameter added
                // last.
                id = Convert.ToInt32(parameters[parameters.Length - 1].Value);
            }
            return id;
        }
        private List<PropertyInfo> GetValuableProperties(T entity, bool isIdIgnore)
        {
            // Selects the properties the batch insert will consider for this entity: no custom
            // attribute, non-null here, and not Id while isIdIgnore is true.
            PropertyInfo[] properties = EntityProperties.GetPropertiesFromType(typeof(T));
            List<PropertyInfo> validProperties = new List<PropertyInfo>();
            foreach (var property in properties)
            {
                if (property.GetCustomAttributes(true).Length == 0 && property.GetValue(entity, null) != null && !(property.Name.ToLower() == "id" & isIdIgnore))
                {
                    validProperties.Add(property);
                }
            }
            return validProperties;
        }
        /// <summary>
        /// 一次增加一批实体
        /// </summary>
        /// <param name="entities"></param>
        /// <param name="tableOrStoredProcedureName"></param>
        /// <param name="command"></param>
        protected List<int> Add_Base(List<T> entities, string tableName, bool isIdIgnore = true)
        {
            List<int> retvals = new List<int>();
            // An empty list sends nothing and returns an empty id list.
            if (entities.Count > 0)
            {
                string cmdStr = "";
                SqlParameter[] param;
                List<T> currentEntities = new List<T>();
                int totalCount = 0;
                // Takes the union over all entities, so a column is included if any entity has a
                // value for it.
                List<PropertyInfo> validProperties = entities.SelectMany(entity => GetValuableProperties(entity, isIdIgnore)).Distinct().ToList();//任一实体有值的属性
                // Each entity can use at most one parameter per property, so this many entities
                // fit under the parameter limit. Example: 2098 / 10 properties gives 209 entities
                // per batch.
                int perCount = DAL<T>.maxParameters / validProperties.Count;
                while (totalCount < entities.Count)
                {
                    currentEntities.Clear();
                    // Takes a full batch while more than perCount entities remain, otherwise the
                    // rest.
                    if (entities.Count - totalCount > perCount)
                    {
                        currentEntities = entities.GetRange(totalCount, perCount);
                    }
                    else
                    {
                        currentEntities = entities.GetRange(totalCount, entities.Count - totalCount);
                    }
                    cmdStr = InsertFromEntity(currentEntities, out param, tableName, validProperties, isIdIgnore).ToString();
                    // Reads one scope_identity result set per insert. The ids therefore come back
                    // in the same order as the entities.
                    using (SqlDataReader r = SqlHelper.ExecuteReader(connectionString, CommandType.Text, cmdStr, null, param))
                    {
                        do
                        {
                            r.Read();
                            retvals.Add(Convert.ToInt32(r[0]));
                        }
                        while (r.NextResult());
                    }
                    // Advances by a full batch even after a partial one. That exceeds the count
                    // and ends the loop.
                    totalCount += perCount;
                }
            }
            return retvals;
        }
        protected void Add_Base_Bulk(IEnumerable<T> entities, string tableName, bool isIdIgnore = true)
        {
            // Copies the entities into a DataTable shaped like the entity and hands it to
            // SqlHelper.BulkToDB. No new ids are returned.
            PropertyInfo[] properties = EntityProperties.GetPropertiesFromType(typeof(T));
            object val;
            Type type;
            List<PropertyInfo> sourceProperties = new List<PropertyInfo>(properties);
            List<SqlBulkCopyColumnMapping> mappingCollections ;
            DataTable dt = GetTableSchema(sourceProperties, tableName, out mappingCollections);
            DataRow dr;
            int i;//第几列(字段)
            bool hasValue = false;
            foreach (var entity in entities)
            {
                // Set once any entity exists, so an empty sequence never reaches the bulk copy.
                hasValue = true;
                dr = dt.NewRow();
                i = 0;
                foreach (var property in sourceProperties)
                {
                    // Uses the same attribute filter as GetTableSchema, so column index i lines up
                    // with the DataTable's columns.
                    if (property.GetCustomAttributes(true).Length == 0)
                    {
                        val = property.GetValue(entity, null);
                        if (val != null)
                        {
                            type = property.PropertyType;
                            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
                            {
                                type = type.GetGenericArguments()[0];
                            }
                            if (type.IsEnum)
                            {
                                val = Convert.ToInt32(val);
                            }

                        }
                        else
                        {
                            // Null properties become DBNull in the row.
                            val = DBNull.Value;
                        }
                        dr[i] = val;
                        i += 1;
                    }
                }
                dt.Rows.Add(dr);
            }
            
            if(hasValue)
                SqlHelper.BulkToDB(connectionString, dt, mappingCollections, tableName, isIdIgnore);
        }
        /// <summary>
        /// 获取entity表的数据表结构(属性与表列除大小写外仅有的一个别样符号之差)
        /// </summary>
        /// <param name="properties"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        private DataTable GetTableSchema(List<PropertyInfo> properties, string tableName, out List<SqlBulkCopyColumnMapping> mappingCollections)
        {
            // Builds DataTable columns named after the properties. A bulk-copy mapping is added
            // only for properties whose mapped column exists in the table.
            DataTable dt = new DataTable();
            mappingCollections = new List<SqlBulkCopyColumnMapping>();
            Type type;
            // The table's columns are loaded through the schema cache, so an unknown table throws
            // ObjectDoesNotExistException here.
            Dictionary<string, string> columnLowercaseNamesAndColumnName = GetColumnLowerNamesWithOriginalNamesFromTable(tableName);
            string columnInDb;
            foreach (var property in properties)
            {
                if (property.GetCustomAttributes(true).Length == 0)
                {
                    type = property.PropertyType;
                    if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
                    {
                        type = type.GetGenericArguments()[0];
                    }
                    if (type.IsEnum)
                    {
                        // Enums are stored as int, which matches the Convert.ToInt32 applied to
                        // their values in Add_Base_Bulk.
                        type = typeof(int);
                    }
                    else if (type == typeof(double))//解决 通过反射获取DataTable时的 Conversion failed when converting the double value...错误
                    {
                        type = typeof(decimal);
                    }
                    dt.Columns.Add(property.Name, type);
                    columnInDb = TranslateToDBColumn(property.Name).ToLower();
                    // The lookup is case-insensitive. Properties with no matching column remain in
                    // the DataTable but get no mapping.
                    if (columnLowercaseNamesAndColumnName.ContainsKey(columnInDb))//数据表中的列名 肯定是小写的(sql server不区分大小写)
                    {
                        mappingCollections.Add(new SqlBulkCopyColumnMapping(property.Name, columnLowercaseNamesAndColumnName[columnInDb]));
                    }
                }
            }
            return dt;
        }
        private Dictionary<string, string> GetColumnLowerNamesWithOriginalNamesFromTable(string tableName)
        {
            Dictionary<string, string> colLowerAndOriginalNames = new Dictionary<string, string>();
            foreach (var name in GetColumnNameFromSchema(tableName))
            {
                // Keys are lowercased for lookup, and each value keeps the catalog's original
                // spelling for the mapping.
                colLowerAndOriginalNames.Add(name.ToLower(), name);
            }
            return colLowerAndOriginalNames;
        }
        protected void Remove_Base(int id, string tableOrStoredProcedureName, CommandType commandType = CommandType.Text)
        {
            StringBuilder strCommand = new StringBuilder("");
            SqlParameter[] sqlParameters = null;
            if (commandType == CommandType.Text)
            {
                // Text mode deletes by an id literal. Stored procedure mode passes the id as an
                // int parameter named @id.
                strCommand = GetRemoveSql(tableOrStoredProcedureName, id);
            }
            else
            {
                strCommand.Append(tableOrStoredProcedureName);
                sqlParameters = new SqlParameter[]{
                    new SqlParameter("@id",SqlDbType.Int) { Value = id}
                };
            }

            SqlHelper.ExecuteNonQuery(connectionString, commandType, strCommand.ToString(), sqlParameters);

        }
        /// <summary>
        /// 按条件删除
        /// </summary>
        /// <param name="query"></param>
        /// <param name="tableOrStoredProcedureName"></param>
        protected void Remove_Base(Query query, string tableOrStoredProcedureName)
        {
            string strCommand = "";
            SqlParameter[] sqlParameters;
            // The query is translated the same way as for reads. A query whose criteria all drop
            // out deletes the whole table.
            strCommand = GetRemoveSql(tableOrStoredProcedureName, query, out sqlParameters);
            SqlHelper.ExecuteNonQuery(connectionString, CommandType.Text, strCommand, sqlParameters);
        }
        /// <summary>
        /// 删除整表
        /// </summary>
        /// <param name="tableOrStoredProcedureName"></param>
        /// <param name="useTruncate"></param>
        protected void Remove_Base(string tableOrStoredProcedureName, bool useTruncate = false)
        {
            string strCommand = "";
            if (useTruncate)
            {
                strCommand = "truncate table " + tableOrStoredProcedureName;
            }
            else
            {
                strCommand = "delete from " + tableOrStoredProcedureName;
            }
            SqlHelper.ExecuteNonQuery(connectionString, CommandType.Text, strCommand);
        }

        /// <summary>
        /// 保存对象
        /// </summary>

        protected void Save_Base(T entity, string tableOrStoredProcedureName, CommandType commandType = CommandType.Text, bool isIdIgnore = false, Query query = null, bool isAsync = false)
        {
            // A null entity is rejected. An entity without an Id is also rejected, unless
            // isIdIgnore is set or a query supplies the WHERE.
            if (entity == null) throw new PropertyException("修改对象不能为空");
            if (!isIdIgnore && entity.Id == null && query == null) throw new PropertyException("修改实体属性时ID不能为空");
            SqlParameter[] sqlParameters = null;
            StringBuilder strCmd = new StringBuilder("");
            if (commandType == CommandType.Text)
            {
                // Text mode builds an update for the entity's non-null columns, keyed by Id or by
                // the query.
                strCmd = GetSaveSQL(entity, tableOrStoredProcedureName, out sqlParameters, query);
            }
            else
            {
                strCmd = new StringBuilder(tableOrStoredProcedureName);
                if (entity != null)
                {
                    // Stored procedure mode passes every non-null property as a parameter. The
                    // query is not used on this path.
                    sqlParameters = FromEntityToParam(entity);
                }
            }
            // An empty command means there was nothing to set, so no database call is made.
            if (strCmd.Length != 0)
            {
              SqlHelper.ExecuteNonQuery(connectionString, commandType, strCmd.ToString(), sqlParameters, isAsync);
            }
        }

        protected void Save_Base(IEnumerable<T> entities, string tableName, Query query = null, bool isAsync = false, int? timeout = null)
        {
            // A null sequence is a no-op. An empty one builds no command and is also skipped
            // below.
            if (entities == null)
                return;
            SqlParameter[] sqlParameters;
            List<SqlParameter> totalParams = new List<SqlParameter>();
            StringBuilder totalStrCmd = new StringBuilder("");
            bool queryParamsInNeed = false;
            // The full property count serves as the worst-case number of value parameters one
            // entity adds.
            int entityParamsInCount = EntityProperties.GetPropertiesFromType(typeof(T)).Length;
            foreach (var entity in entities)
            {
                // Once one more entity could reach the parameter limit, that entity and all later
                // ones switch to literal values. Example: with 10 properties and no query, the
                // check before the 210th entity sees 2090 + 10 and switches.
                if (!queryParamsInNeed && totalParams.Count + entityParamsInCount >= 2099)//参数列表不能达到2100条  
                {
                    queryParamsInNeed = true;
                }
                // All updates go into one batch, each ended with a semicolon.
                totalStrCmd.Append(GetSaveSQL(entity, tableName, out sqlParameters, query, queryParamsInNeed) + ";");
                // A parameter is added only if no existing one has the same name and value. A
                // shared query's parameters are then declared once, while the GUID-named value
                // parameters are always added.
                totalParams.AddRange(sqlParameters.Where(p => !totalParams.Exists(t => t.ParameterName == p.ParameterName && Equals(t.Value, p.Value))));//同一查询的条件参数只声明一次
            }
            if (totalStrCmd.Length > 0)
                SqlHelper.ExecuteNonQuery(connectionString, CommandType.Text, totalStrCmd.ToString(), totalParams.ToArray(), isAsync, timeout);
        }

        #endregion
        #endregion


        #region IRepository Members 普通访问方式
        #region 查询
        /// <summary>
        /// 获取全部实体
        /// </summary>
        /// <param name="propertyNames">要获取的属性名表</param>
        /// <param name="distinct">是否distinct</param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public IList<T> FindAll(IEnumerable<string> propertyNames = null, bool distinct = false, int? timeout = null)
        {
            // Reads come from the view. An instance without one cannot read.
            if (string.IsNullOrEmpty(viewName))
                throw new NotImplementedException();
            return FindAll_Base(viewName, propertyNames, distinct, timeout);
        }
        /// <summary>
        /// 获取全部实体
        /// </summary>
        /// <param name="propertyName">要获取的属性名</param>
        /// <returns>属性集</returns>
        public IList<T> FindAll(string propertyName, bool distinct = false, int? timeout = null)
        {
            // Selects one column. Other properties keep their defaults.
            return FindAll(new string[] { propertyName }, distinct, timeout);
        }

        /// <summary>
        /// 获取部分实体
        /// </summary>
        /// <param name="index"></param>
        /// <param name="count"></param>
        /// <param name="total"></param>
        /// <returns></returns>
        public IList<T> FindAll(int index, int count, ref int total, IEnumerable<string> propertyNames = null, bool distinct = false, int? timeout = null)
        {
            if (string.IsNullOrEmpty(viewName))
                throw new NotImplementedException();
            // total comes back as the full row count, not the number of rows in the page.
            return FindAll_Base(viewName, index, count, ref total, propertyNames, distinct, timeout);
        }
        public IList<T> FindAll(int index, int count, ref int total, string propertyName, bool distinct = false)
        {
            return FindAll(index, count, ref total, new string[] { propertyName }, distinct);
        }
        /// <summary>
        /// 按条件查询
        /// </summary>
        /// <param name="query">查询条件</param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public IList<T> FindBy(Query query, IEnumerable<string> propertyNames = null, bool distinct = false, int? timeOut = null)
        {
            if (string.IsNullOrEmpty(viewName))
                throw new NotImplementedException();
            // An empty storage name selects the text path.
            return FindBy_Base(query, viewName, propertyNames, "", distinct, timeOut);
        }

        public IList<T> FindBy(Query query, string propertyName, bool distinct = false)
        {
            return FindBy(query, new string[] { propertyName }, distinct);
        }
        /// <summary>
        /// 按条件查询
        /// </summary>
        /// <param name="query"></param>
        /// <param name="index"></param>
        /// <param name="count"></param>
        /// <param name="total"></param>
        /// <param name="orderBy"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public IList<T> FindBy(Query query, int index, int count, ref int total, IEnumerable<string> propertyNames = null, bool distinct = false)
        {
            if (string.IsNullOrEmpty(viewName))
                throw new NotImplementedException();
            return FindBy_Base(query, index, count, ref total, viewName, propertyNames, CommandType.Text, distinct);
        }

        public IList<T> FindBy(Query query, int topN, IEnumerable<string> propertyNames = null)
        {
            // Top N is expressed as the first page of size N, so it also runs the count statement.
            int index = 1, count = topN, total = 0;
            return FindBy(query, index, count, ref total, propertyNames);
        }
        /// <summary>
        /// 根据ID查询实体
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public T FindBy(int id, IEnumerable<string> propertyNames = null, bool distinct = false)
        {
            if (string.IsNullOrEmpty(viewName))
                throw new NotImplementedException();
            // Returns the entity with this id, or default when there is none.
            return FindBy_Base(viewName, id, propertyNames);
        }

        public T FindBy(int id, string propertyName, bool distinct = false)
        {
            return FindBy(id, new string[] { propertyName }, distinct);
        }
        /// <summary>
        /// 查询记录集数
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public int Count(Query query)
        {
            int index = 1, count = 0, record = 0;
            // A count of 0 makes the window "between 1 and 0", so no rows are fetched and only the
            // count statement's total is used.
            FindBy_Base(query, index, count, ref record, viewName);
            return record;
        }
        /// <summary>
        /// 获取全表记录数
        /// </summary>
        /// <returns></returns>
        public int Count()
        {
            int index = 1, count = 0, record = 0;
            // The same zero-size window trick over the whole view.
            FindAll_Base(viewName, index, count, ref record);
            return record;
        }
        public int CountWithDistinct(Query query, IEnumerable<string> propertyNames)
        {
            int index = 1, count = 0, record = 0;
            // Counts distinct combinations of the listed columns among the rows that match the
            // query.
            FindBy_Base(query, index, count, ref record, viewName, propertyNames, distinct: true);
            return record;
        }
        /// <summary>
        /// 按条件查询和
        /// </summary>
        /// <param name="query"></param>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public int Sum(Query query, string propertyName)
        {
            SqlParameter[] sqlParameters;
            StringBuilder sql = QueryTranslater(query, out sqlParameters);
            StringBuilder finalSql = GetSqlSumByQuery(viewName, sql.ToString(), propertyName);
            object sum = SqlHelper.ExecuteScalar(connectionString, CommandType.Text, finalSql.ToString(), sqlParameters);
            // A sum over no rows returns NULL and gives 0. Otherwise the result must be an int, as
            // SQL Server returns for a sum over an int column, for this unboxing to succeed.
            return Convert.IsDBNull(sum) ? 0 : ((int?)sum).GetValueOrDefault();
        }

        #endregion

        #region 增加
        /// <summary>
        /// 增加一个实体
        /// </summary>
        /// <param name="entity"></param>
        public int Add(T entity,bool ignorID=true)
        {
            if (string.IsNullOrEmpty(tableName))
                throw new NotImplementedException();
            // ignorID true leaves Id to the identity column. False inserts the entity's own Id.
            return Add_Base(entity, tableName, isIdIgnore: ignorID);
        }
        /// <summary>
        /// Exposes the threshold that Add(ICollection) uses to choose between bulk copy and batched
        /// inserts.
        /// </summary>
        protected int BulkMinSize { get { return BULK_MIN_SIZE;} }
        private const int BULK_MIN_SIZE = 50;

        public void Add(ICollection<T> entities, bool ignorID = true)
        {
            if (string.IsNullOrEmpty(tableName))
                throw new NotImplementedException();
            // More than 50 entities go through bulk copy. Example: 51 entities are bulk copied and
            // 50 use batched inserts. The ids from batched inserts are discarded here.
            if (entities.Count > BULK_MIN_SIZE)
            {
                Add_Base_Bulk(entities, tableName, ignorID);
            }
            else
            {
                 // Copied into a List because the batched insert pages through it with GetRange.
                 List<T> arrEntitys=new List<T>(entities);
                Add_Base(arrEntitys, tableName, ignorID);
            }
        }
        #endregion
        #region 保存
        /// <summary>
        /// 保存一个实体
        /// </summary>
        /// <param name="entity"></param>
        public void Save(T entity)
        {
            if (string.IsNullOrEmpty(tableName))
                throw new NotImplementedException();
            // Updates the row with the entity's Id. Saving an entity without an Id throws
            // PropertyException.
            Save_Base(entity, tableName);
        }

        /// <summary>
        /// 用query限定查询条件来保存一个实体
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="query"></param>
        public void Save(T entity, Query query)
        {
            if(string.IsNullOrEmpty(tableName))
                throw new NotImplementedException();
            // Updates every row matching the query with the entity's non-null values. Id is never
            // part of the set list.
            Save_Base(entity, tableName, query: query);
        }

        public void Save(IEnumerable<T> entities, int? timeout = null)
        {
            if (string.IsNullOrEmpty(tableName))
                throw new NotImplementedException();
            // Sends all updates as one batch. Later entities switch to literal values when
            // parameters run out.
            Save_Base(entities, tableName, timeout: timeout);
        }

        public void Save(IEnumerable<T> entities, Query query)
        {
            if (string.IsNullOrEmpty(tableName))
                throw new NotImplementedException();
            // Applies the same query to every entity in the batch. The query's parameters are
            // declared only once.
            Save_Base(entities, tableName, query);
        }
        #endregion
        #region 删除
        /// <summary>
        /// 按ID删除
        /// </summary>
        /// <param name="id"></param>
        public void Remove(int id)
        {
            if (string.IsNullOrEmpty(tableName))
                throw new NotImplementedException();
            // Deletes at most the one row with this id.
            Remove_Base(id, tableName);
        }
        /// <summary>
        /// 按条件删除
        /// </summary>
        /// <param name="query"></param>
        public void Remove(Query query)
        {
            if (string.IsNullOrEmpty(tableName))
                throw new NotImplementedException();
            // A query whose criteria all drop out deletes every row.
            Remove_Base(query, tableName);
        }
        #endregion
        #endregion
        #endregion


    }

}
