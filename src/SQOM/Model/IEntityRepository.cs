using System.Collections.Generic;

namespace Framework.Model
{
    /// <summary>
    /// Storage contract for T. Query overloads take a Query whose AndCriterias, OrCriterias and
    /// OrderByclause describe filter and order. Paged overloads return one page of count rows
    /// starting at index and pass the full match count back through ref total. The ignorID flag on
    /// Add controls whether the entity's own Id is used.
    /// </summary>
    public interface IRepository<T>
    {        /// <summary>
        /// 查找所有
        /// </summary>
        /// <returns>返回一个结果集合</returns>
        IList<T> FindAll(IEnumerable<string> columnNames = null, bool distinct = false, int? timeout = null);

        /// <summary>
        /// 查找所有，逻辑分页，有时候索引视图比较慢时使用
        /// </summary>
        /// <param name="index">当前起始点</param>
        /// <param name="count">当前数量</param>
        /// <param name="total">总数 将以ref形式返回</param>
        /// <param name="columnNames">列的名称</param>
        /// <param name="distinct">是否强制可重复</param>
        /// <returns></returns>
        IList<T> FindAll(int index, int count, ref int total, IEnumerable<string> columnNames = null, bool distinct = false, int? timeout = null);

        /// <summary>
        /// 查找符合指定条件的结果集
        /// </summary>
        /// <param name="query">在该类里，封装了最多5个约束条件及5个顺序条件，从而避免从该类中为调用者返回问题</param>
        /// <param name="columnNames">顾名思义，为要提取结果的列名，为空时将提取全部列</param>
        /// <param name="distinct">是否过滤重复行</param>
        /// <returns>符合条件的结果集合</returns>
        IList<T> FindBy(Query query, IEnumerable<string> columnNames = null, bool distinct = false, int? timeout = null);


        /// <summary>
        /// 查找符合指定条件的结果集 客户端分页
        /// </summary>
        /// <param name="query">在该类里，封装了最多5个约束条件及5个顺序条件，从而避免从该类中为调用者返回问题</param>
        /// <param name="columnNames">顾名思义，为要提取结果的列名，为空时将提取全部列</param>
        /// <param name="distinct">是否过滤重复行</param>
        /// <returns>符合条件的结果集合</returns>
        IList<T> FindBy(Query query, int index, int count, ref int total, IEnumerable<string> columnNames = null, bool distinct = false);

        /// <summary>
        /// 根据唯一约束，定位某一单个信息。
        /// </summary>
        /// <param name="id">定位条件值/唯一约束值</param>
        /// <param name="columnNames">顾名思义，为要提取结果的列名，为空时将提取全部列</param>
        /// <param name="distinct">是否过滤重复行</param>
        /// <returns>查找到的实体对象</returns>
        T FindBy(int id, IEnumerable<string> columnNames = null, bool distinct = false);

        /// <summary>
        /// 得到符合条件的实体数量
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        int Count(Query query);

        /// <summary>
        /// 获得总的行数
        /// </summary>
        /// <returns></returns>
        int Count();

        /// <summary>
        /// save the input entity
        /// </summary>
        /// <param name="entity">an entity </param> 
        /// <returns>新插入对象的ID</returns>
        int Add(T entity, bool ignorID = true);

        /// <summary>
        ///save a group of entity entities
        /// </summary>
        /// <param name="entities">entity entities</param> 
        void Add(ICollection<T> entities, bool ignorID = true);

        /// <summary>
        /// 保存指定条件下某对象的值
        /// </summary>
        /// <param name="entity">一个实体对象</param> 
        /// <param name="query">指定的约束条件集，若为空，则更改表内所有同名字段的值</param> 
        void Save(T entity, Query query = null);

        /// <summary>
        /// 保存指定条件下某对象的值
        /// </summary>
        /// <param name="entity">实体列表</param> 
        /// <param name="query">指定的约束条件集，若为空，则更改表内所有同名字段的值</param> 
        void Save(IEnumerable<T> entities, Query query = null);

        /// <summary>
        /// 根據ID刪除一個指定的實體
        /// </summary>
        /// <param name="id">實體ID</param>
        void Remove(int id);

        /// <summary>
        /// 刪除符合指定條件者
        /// </summary>
        /// <param name="query">一批約束條件</param> 
        void Remove(Query query);
    }
}
