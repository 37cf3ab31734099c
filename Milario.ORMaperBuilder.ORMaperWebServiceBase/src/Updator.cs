/*
 * Writes a TableRow's field values back to its table with SQL UPDATE statements on the shared
 * connection. The target row is located by the WHERE clause BuildKeyWhere derives from the row's
 * current Keys string, so Keys must already hold a valid key string. The SET list and a fresh key
 * string are built from the current field values. After a successful update Keys is replaced with
 * that fresh string and DbOperator.ClearObjPool is called for the row type. A key value changed on
 * the object is therefore matched by the old key here and carried in Keys afterward.
 */
using System;
using System.Collections;
using System.Data.OleDb;
using System.Globalization;
using System.Reflection;
using Milario.ORMaperBuilder.ORMaperWebServiceBase;

namespace Milario.ORMaperBuilder.ORMaperWebServiceBase
{
    public class Updator : OperatorBase
    {
        public Updator(DbConnectPool.Connection AConn)
            : base(AConn)
        { }
        /// <summary>
        /// Runs two statements. The first is a text UPDATE of every non-auto, non-binary field,
        /// matched by the old key. If any byte arrays were found, a second UPDATE sets just those
        /// columns through ? parameters, matched by the new key the first step stored in Keys. Each
        /// statement must affect at least one row or the method throws, and this method does not
        /// undo the first if the second fails.
        /// </summary>
        public TableRow UpdateImage(TableRow ARow)
        {
            TableAttribute[] tas = (TableAttribute[])ARow.GetType().GetCustomAttributes(Type.GetType("Milario.ORMaperBuilder.ORMaperWebServiceBase.TableAttribute"), false);
            string sql = @"update " + tas[0].TableName + " set ";
            // The WHERE clause is taken from Keys before any field is read, so it identifies the
            // row as stored, not as edited.
            string KeyWhere = BuildKeyWhere(ARow);
            string PkVal = string.Empty;
            FieldInfo[] fis = ARow.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public);
            // Binary values are collected by column name. This Hashtable is enumerated twice later
            // without change, so the SET markers and the parameters come out in the same order, as
            // OleDb's positional binding needs.
            Hashtable ht = new Hashtable();
            foreach (FieldInfo fi in fis)
            {
                if (fi.Name.Trim().ToUpper() != "KEYS")
                {
                    FieldAttribute[] fas = (FieldAttribute[])fi.GetCustomAttributes(Type.GetType("Milario.ORMaperBuilder.ORMaperWebServiceBase.FieldAttribute"), false);
                    if (fas != null && fas.Length > 0)
                    {
                        string val = string.Empty;
                        if (fas[0].FieldType == "N")
                        {
                            val = DbOperator.GetFieldsValue(fi, ARow).ToString();
                        }
                        else
                        {
                            object objVal = DbOperator.GetFieldsValue(fi, ARow);
                            if (objVal.GetType().ToString() == "System.Byte[]")
                            {
                                val = "?";
                                ht.Add(fas[0].FieldName, objVal);
                            }
                            else
                                val = "'" + objVal.ToString().Replace("'", "''") + "'";
                        }
                        // The ? marker keeps binary columns out of the first SET list. Unlike the
                        // insert, an auto key stays in the key string: an auto Id of 5 yields
                        // Id｜5, so the row can still be found.
                        if (val != "?" && (!fas[0].IsAuto))
                            sql += fas[0].FieldName + "=" + val + ",";
                        if (fas[0].IsPK)
                            PkVal += fas[0].FieldName + "｜" + val + "＃";
                    }
                }
            }
            // The trailing comma of the SET list is cut off and the key-based WHERE is appended.
            sql = sql.Substring(0, sql.Length - 1) + " where " + KeyWhere;
            PkVal = PkVal.Length > 0 ? PkVal.Substring(0, PkVal.Length - 1) : PkVal;
            OleDbCommand cmd = new OleDbCommand(sql, MyConn.Conn,MyConn.MyTrans);
            if (cmd.ExecuteNonQuery() > 0)
            {
                ARow.Keys = PkVal;
                DbOperator.ClearObjPool(ARow.GetType());
            }
            else
            {
                throw new Exception("更新失败");
            }

            // Recomputed from the Keys just assigned, because the first statement may have changed
            // key columns and the old clause would no longer match.
            KeyWhere = BuildKeyWhere(ARow);
            if (ht.Count > 0)
            {

                sql = @"update " + tas[0].TableName + " set ";
                foreach (DictionaryEntry d in ht)
                {
                    sql += d.Key.ToString() + "=?,";
                }
                sql = sql.Substring(0, sql.Length - 1) + " where " + KeyWhere;
                cmd.Dispose();
                cmd = new OleDbCommand(sql, MyConn.Conn, MyConn.MyTrans);
                foreach (DictionaryEntry d in ht)
                {
                    cmd.Parameters.AddWithValue(d.Key.ToString(), d.Value);
                }
                if (cmd.ExecuteNonQuery() > 0)
                {
                    ARow.Keys = PkVal;
                    DbOperator.ClearObjPool(ARow.GetType());
                }
                else
                {
                    throw new Exception("更新失败");
                }
            }
            cmd.Dispose();
            return ARow;
        }
        /// <summary>
        /// Single-statement form in which every attributed non-auto field is inlined. Type N values
        /// go in bare and others are quoted with doubled single quotes, with a null non-numeric
        /// value becoming ''. Keys is updated only when at least one row changed, and zero rows
        /// throws.
        /// </summary>
        public TableRow Update(TableRow ARow)
        {
            TableAttribute[] tas = (TableAttribute[])ARow.GetType().GetCustomAttributes(Type.GetType("Milario.ORMaperBuilder.ORMaperWebServiceBase.TableAttribute"), false);
            string sql = @"update " + tas[0].TableName + " set ";
            string KeyWhere = BuildKeyWhere(ARow);
            string PkVal = string.Empty;
            FieldInfo[] fis = ARow.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public);
            foreach (FieldInfo fi in fis)
            {
                if (fi.Name.Trim().ToUpper() != "KEYS")
                {
                    FieldAttribute[] fas = (FieldAttribute[])fi.GetCustomAttributes(Type.GetType("Milario.ORMaperBuilder.ORMaperWebServiceBase.FieldAttribute"), false);
                    if (fas != null && fas.Length > 0)
                    {
                        string val = string.Empty;
                        if (fas[0].FieldType == "N")
                            val = DbOperator.GetFieldsValue(fi, ARow).ToString();
                        else
                            val = "'" + Convert.ToString(DbOperator.GetFieldsValue(fi, ARow)).Replace("'", "''") + "'";
                        if (!fas[0].IsAuto)
                            sql += fas[0].FieldName + "=" + val + ",";
                        if (fas[0].IsPK)
                            PkVal += fas[0].FieldName + "｜" + val + "＃";
                    }
                }
            }
            sql = sql.Substring(0, sql.Length - 1) + " where " + KeyWhere;
            PkVal = PkVal.Length > 0 ? PkVal.Substring(0, PkVal.Length - 1) : PkVal;
            if (MyConn.ExecuteNoQuery(sql) > 0)
            {
                ARow.Keys = PkVal;
                DbOperator.ClearObjPool(ARow.GetType());
            }
            else
            {
                throw new Exception("更新失败");
            }
            return ARow;
        }
        /// <summary>
        /// Updates rows one at a time in array order, and the first failure throws and stops the
        /// loop, leaving earlier updates executed on the connection. The result holds the same row
        /// objects in input order, and an empty input yields an empty array.
        /// </summary>
        public TableRow[] Update(TableRow[] ARows)
        {
            ArrayList al = new ArrayList();
            foreach (TableRow row in ARows)
            {
                al.Add(Update(row));
            }
            TableRow[] tbl = new TableRow[al.Count];
            for (int i = 0; i < tbl.Length; i++)
            {
                tbl[i] = (TableRow)al[i];
            }
            return tbl;
        }
        /// <summary>
        /// Returns the affected-row count from MyConn.ExecuteNoQuery unchecked and does not call
        /// ClearObjPool.
        /// </summary>
        public int Update(string ASQL)
        {
            return MyConn.ExecuteNoQuery(ASQL);
        }
        /// <summary>
        /// Parses the same way as in Deletor, so Keys like Id｜5＃Code｜'A1' becomes Id=5 and
        /// Code='A1'. Each name must match an attributed field's FieldName ignoring case, and each
        /// value must pass IsKeyLiteral, otherwise an exception is thrown.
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
        /// True for a quoted string with every inner quote doubled, or for a number parsed with the
        /// invariant culture allowing sign, decimal point and exponent. An empty value fails both
        /// tests.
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
