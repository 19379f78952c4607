using System;

namespace Framework.Model
{
    /// <summary>
    /// 此Attribute用於標記某屬性是用來做為自動生成Show資料時用到這個屬性作為顯示的。
    /// </summary>
    public class ForShowAttribute : Attribute
    {
    }
}
