/*
 * Lists three database kinds, each pinned to a fixed integer.
 */
namespace Milario.ORMaperBuilder
{
    /// <summary>
    /// 生成方法类型枚举
    /// </summary>
    public enum DbType
    {
        /// <summary>
        /// Explicit values keep integer casts stable if members are reordered.
        /// </summary>
        MSSql = 0,
        Orcale = 1,
        Db2 = 2
    }

}
