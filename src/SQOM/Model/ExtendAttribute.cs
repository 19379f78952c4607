/*
 * Declares a memberless marker attribute; with no AttributeUsage, it fits any target.
 */
using System;

namespace Framework.Model
{
    public class ExtendAttribute : Attribute
    {
        //標記此屬性的領域中要不要添加到相關輸出，主要用在需要十一個會自動關聯到其他資料表的屬性上面。
    }
}
