/*
 * Deletes table rows described by a TableRow, building a DELETE statement from its TableAttribute
 * and FieldAttribute metadata and running it on the shared connection. When the row's Keys string
 * is set, the WHERE clause comes from parsing and checking that string in BuildKeyWhere. Otherwise
 * it is assembled from field values: key fields only in Delete, and any non-empty value in
 * DeleteRows. After a non-negative result DbOperator.ClearObjPool is called for the row type, and
 * a negative result throws.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using Milario.ORMaperBuilder.ORMaperWebServiceBase;

namespace Milario.ORMaperBuilder.ORMaperWebServiceBase
{
    public class Deletor : OperatorBase
    {
        public Deletor(DbConnectPool.Connection AConn)
            : base(AConn) { }
        public void Delete(TableRow ARow)
        {
            TableAttribute[] tas = (TableAttribute[])ARow.GetType().GetCustomAttributes(Type.GetType("Milario.ORMaperBuilder.ORMaperWebServiceBase.TableAttribute"), false);
            string sql = @"delete " + tas[0].TableName + " where ";

            // A blank Keys falls back to the current values of the IsPK fields. With no IsPK field
            // the condition stays 1=1 and matches every row.
            if (ARow.Keys.Trim() != "")
            {
                sql += BuildKeyWhere(ARow);
            }
            else
            {
                // The 1=1 lets each following condition start with and.
                sql += " 1=1";
                FieldInfo[] fis = ARow.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public);
                foreach (FieldInfo fi in fis)
                {
                    FieldAttribute[] fas = (FieldAttribute[])fi.GetCustomAttributes(Type.GetType("Milario.ORMaperBuilder.ORMaperWebServiceBase.FieldAttribute"), false);
                    if (fas != null && fas.Length > 0 && fas[0].IsPK)
                    {
                        sql += " and " + fas[0].FieldName + "=" + (fas[0].FieldType.Trim() == "N" ? "" : "'") + DbOperator.GetFieldsValue(fi, ARow).ToString().Replace("'", "''") + (fas[0].FieldType.Trim() == "N" ? "" : "'");
                    }
                }
            }
            if (MyConn.ExecuteNoQuery(sql) < 0)
            {
                throw new Exception("删除失败");
            }
            DbOperator.ClearObjPool(ARow.GetType());
        }
        /// <summary>
        /// Matches on every attributed field, not only keys, skipping values that are empty or "0"
        /// after trimming. For example, Name=x and Qty=0 give where 1=1 and Name='x'.
        /// </summary>
        public void DeleteRows(TableRow ARow)
        {
            TableAttribute[] tas = (TableAttribute[])ARow.GetType().GetCustomAttributes(Type.GetType("Milario.ORMaperBuilder.ORMaperWebServiceBase.TableAttribute"), false);
            string sql = @"delete " + tas[0].TableName + " where ";
            if (ARow.Keys.Trim() != "")
            {
                sql += BuildKeyWhere(ARow);
            }
            else
            {
                sql += " 1=1";
                FieldInfo[] fis = ARow.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public);
                string FieldValue = "";
                foreach (FieldInfo fi in fis)
                {
                    FieldAttribute[] fas = (FieldAttribute[])fi.GetCustomAttributes(Type.GetType("Milario.ORMaperBuilder.ORMaperWebServiceBase.FieldAttribute"), false);
                    if (fas != null && fas.Length > 0)
                    {
                        FieldValue = "";
                        // A field whose value cannot be read or turned into a string is treated as
                        // empty and left out of the filter.
                        try
                        {
                            FieldValue = DbOperator.GetFieldsValue(fi, ARow).ToString().Trim();
                        }
                        catch { }
                        if (FieldValue != "" && FieldValue != "0")
                        {
                            sql += " and " + fas[0].FieldName + "=" + (fas[0].FieldType.Trim() == "N" ? "" : "'") + FieldValue.Replace("'", "''") + (fas[0].FieldType.Trim() == "N" ? "" : "'");
                        }
                    }
                }
            }
            if (MyConn.ExecuteNoQuery(sql) < 0)
            {
                throw new Exception("删除失败");
            }
            DbOperator.ClearObjPool(ARow.GetType());
        }
        /// <summary>
        /// Runs the given statement as is and does not call ClearObjPool.
        /// </summary>
        public void Delete(string ASQL)
        {
            if (MyConn.ExecuteNoQuery(ASQL) < 0)
            {
                throw new Exception("删除失败");
            }
        }
        /// <summary>
        /// Turns Keys such as Id｜5＃Code｜'A''B' into Id=5 and Code='A''B'. Each term needs a name
        /// before ｜ that matches, ignoring case, the FieldName of some attributed field, plus a
        /// value accepted by IsKeyLiteral. Anything else throws, including an empty term left by a
        /// trailing ＃.
        /// </summary>
        private static string BuildKeyWhere(TableRow ARow)
        {
            ArrayList names = new ArrayList();
            foreach (FieldInfo fi in ARow.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                FieldAttribute[] fas = (FieldAttribute[])fi.GetCustomAttributes(Type.GetType("Milario.ORMaperBuilder.ORMaperWebServiceBase.FieldAttribute"), false);
                if (fas != null && fas.Length > 0)
                    names.Add(fas[0].FieldName.Trim().ToUpper());
            }
            string where = string.Empty;
            foreach (string term in ARow.Keys.Split('＃'))
            {
                int pos = term.IndexOf('｜');
                if (pos <= 0)
                    throw new Exception("主键格式错误");
                string name = term.Substring(0, pos).Trim();
                string val = term.Substring(pos + 1);
                if (!names.Contains(name.ToUpper()) || !IsKeyLiteral(val))
                    throw new Exception("主键格式错误");
                where += (where.Length > 0 ? " and " : "") + name + "=" + val;
            }
            return where;
        }
        /// <summary>
        /// Accepts a quoted literal whose inner quotes all come in doubled pairs ('A''B' passes,
        /// 'A'B' does not). It also accepts an invariant-culture number with optional sign, decimal
        /// point and exponent (-1.5e3 passes, 1,000 and " 5" do not).
        /// </summary>
        private static bool IsKeyLiteral(string val)
        {
            if (val.Length >= 2 && val.StartsWith("'") && val.EndsWith("'"))
                return val.Substring(1, val.Length - 2).Replace("''", "").IndexOf('\'') < 0;
            double d;
            return double.TryParse(val, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out d);
        }
    }
}
