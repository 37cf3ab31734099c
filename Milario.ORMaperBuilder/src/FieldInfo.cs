/*
 * Describes one database column type by its name, default length, length-change rules and matching
 * .NET type, and displays itself by name.
 */
using System;
using System.Windows.Forms;
using System.Resources;

namespace Milario.ORMaperBuilder
{
    //定义可返回的数据库的类型
    public struct FieldInfo
    {
        public string DataType;

        //类型的缺省长度
        public int DefaultLen;
        //是否允许重新指定长度
        public bool AllowAuto;
        //是否允许改变长度
        public bool AllowLenChange;
        //与.NET类型的对应关系
        public System.Type TransType;

        public override string ToString()
        {
            
            // Returns null for a default-constructed struct, since an unset string field is null.
            return DataType;
        }
    }


}
