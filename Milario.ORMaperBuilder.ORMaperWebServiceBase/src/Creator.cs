/*
 * Turns a TableRow object into one SQL INSERT by reading its public fields through reflection. The
 * TableAttribute supplies the table name, and each FieldAttribute supplies the column name, the
 * quoting rule, and the auto and key flags. Both insert methods take the same path: they build the
 * column and value lists, run the statement on the shared connection and its transaction, and read
 * back an identity value for an auto field. They then write the row's key string to Keys and call
 * DbOperator.ClearObjPool for the row type. CreateImageRow differs only in sending byte arrays as
 * OleDb parameters instead of literals.
 */
using System;
using System.Data.OleDb;
using System.Reflection;
using Milario.ORMaperBuilder.ORMaperWebServiceBase;
using System.Collections;

namespace Milario.ORMaperBuilder.ORMaperWebServiceBase
{
    public class Creator : OperatorBase
    {
        public Creator(DbConnectPool.Connection AConn)
            : base(AConn)
        { }

        /// <summary>
        /// Byte arrays are not written as text literals. Each one gets a ? marker in the VALUES
        /// list and is sent as a VarBinary parameter, while every other value is inlined as in
        /// CreateRow.
        /// </summary>
        public TableRow CreateImageRow(TableRow ARow)
        {
            // Only the first TableAttribute is used, so a row type without one fails here with an
            // index exception.
            TableAttribute[] tas = (TableAttribute[])ARow.GetType().GetCustomAttributes(Type.GetType("Milario.ORMaperBuilder.ORMaperWebServiceBase.TableAttribute"), false);
            string sql = @"Insert into " + tas[0].TableName + " ";
            string FieldName = string.Empty;
            string FieldValue = string.Empty;
            string PkVal = string.Empty;
            FieldInfo[] fis = ARow.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public);
            FieldInfo AutoField = null;
            // OleDb binds ? markers by position, not by name. The parameters are therefore kept in
            // an ordered dictionary whose insertion order matches the order the markers were
            // written, and the @ names are only labels. Two byte-array fields with the same
            // FieldName would make Add throw.
            System.Collections.Specialized.OrderedDictionary ht = new System.Collections.Specialized.OrderedDictionary();
            foreach (FieldInfo fi in fis)
            {
                // A public field named Keys, compared trimmed and case-insensitively, holds the
                // key string this method writes at the end, so it is never inserted as a column.
                if (fi.Name.Trim().ToUpper() != "KEYS")
                {
                    FieldAttribute[] fas = (FieldAttribute[])fi.GetCustomAttributes(Type.GetType("Milario.ORMaperBuilder.ORMaperWebServiceBase.FieldAttribute"), false);
                    if (fas != null && fas.Length > 0)
                    {
                        string val = string.Empty;
                        // FieldType "N" marks a value that goes in unquoted via ToString. Every
                        // other type is quoted with embedded single quotes doubled, so O'Neil
                        // becomes 'O''Neil'.
                        if (fas[0].FieldType == "N")
                            val = DbOperator.GetFieldsValue(fi, ARow).ToString();
                        else
                        {
                            object objVal = DbOperator.GetFieldsValue(fi, ARow);
                            if (objVal.GetType().ToString() == "System.Byte[]")
                            {
                                val = "?";
                                ht.Add("@" + fas[0].FieldName, objVal);
                            }
                            else
                                val = "'" + Convert.ToString(DbOperator.GetFieldsValue(fi, ARow)).Replace("'", "''") + "'";
                        }
                        // Auto columns are left out of the insert so the database assigns them.
                        // Only the last auto field seen is remembered for the identity read-back.
                        if (!fas[0].IsAuto)
                        {
                            FieldName += fas[0].FieldName + ",";
                            FieldValue += val + ",";
                        }
                        else
                        {
                            AutoField = fi;
                        }
                        // Key pairs are joined as name｜literal＃, for example Code｜'A1'＃Line｜3＃,
                        // which is the format BuildKeyWhere in Deletor and Updator parses later.
                        if (fas[0].IsPK && !fas[0].IsAuto)
                            PkVal += fas[0].FieldName + "｜" + val + "＃";
                    }
                }
            }
            // The trailing comma is cut from each list. If no non-auto attributed field exists,
            // the lists are empty and Substring throws.
            sql += "(" + FieldName.Substring(0, FieldName.Length - 1) + ")"
                + "values(" + FieldValue.Substring(0, FieldValue.Length - 1) + ")";

            // Passing MyConn.MyTrans binds the command to the connection's current transaction, so
            // it runs inside the same transaction as MyConn's other statements.
            OleDbCommand cmd = new OleDbCommand(sql, MyConn.Conn, MyConn.MyTrans);
            if (ht.Count > 0)
            {
                foreach (DictionaryEntry d in ht)
                {
                    OleDbParameter param = new OleDbParameter(d.Key.ToString(),OleDbType.VarBinary);
                    param.Value = d.Value;
                    cmd.Parameters.Add(param);
                }
            }
            // Zero affected rows is treated as failure and throws.
            if (cmd.ExecuteNonQuery() == 0)
            {
                throw new Exception("新增失败");
            }
            else
            {
                if (AutoField != null)
                {
                    try
                    {
                        // @@IDENTITY returns the last identity value generated on this connection,
                        // so it must run right after the insert and before any other insert on the
                        // same connection. Any failure in this block, including the type
                        // conversion, is rethrown as a new Exception carrying the inner message.
                        object objID = MyConn.ExecuteScalar("SELECT @@IDENTITY");
                        if (objID != null)
                            AutoField.SetValue(ARow, Convert.ChangeType(objID, AutoField.FieldType));
                        FieldAttribute[] fac = (FieldAttribute[])AutoField.GetCustomAttributes(Type.GetType("Milario.ORMaperBuilder.ORMaperWebServiceBase.FieldAttribute"), false);
                        if (fac[0].IsPK)
                            PkVal += fac[0].FieldName + "｜" + objID.ToString() + "＃";
                    }
                    catch (Exception e)
                    {
                        throw new Exception("新增失败:" + e.Message);
                    }
                }
                // The final ＃ is dropped, so Code｜'A1'＃Id｜42＃ becomes Code｜'A1'＃Id｜42, with an
                // auto key appended after the other keys.
                ARow.Keys = PkVal.Length > 0 ? PkVal.Substring(0, PkVal.Length - 1) : PkVal;
                DbOperator.ClearObjPool(ARow.GetType());
                return ARow;
            }
        }
        /// <summary>
        /// Follows the same steps as CreateImageRow, but every value is inlined as text and the
        /// statement runs through MyConn.ExecuteNoQuery, where only a negative result counts as
        /// failure. Convert.ToString turns a null non-numeric value into an empty string, so it is
        /// inserted as ''.
        /// </summary>
        public TableRow CreateRow(TableRow ARow)
        {
            TableAttribute[] tas = (TableAttribute[])ARow.GetType().GetCustomAttributes(Type.GetType("Milario.ORMaperBuilder.ORMaperWebServiceBase.TableAttribute"), false);
            string sql = @"Insert into " + tas[0].TableName + " ";
            string FieldName = string.Empty;
            string FieldValue = string.Empty;
            string PkVal = string.Empty;
            FieldInfo[] fis = ARow.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public);
            FieldInfo AutoField = null;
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
                        {
                            FieldName += fas[0].FieldName + ",";
                            FieldValue += val + ",";
                        }
                        else
                        {
                            AutoField = fi;
                        }
                        if (fas[0].IsPK && !fas[0].IsAuto)
                            PkVal += fas[0].FieldName + "｜" + val + "＃";
                    }
                }
            }
            sql += "(" + FieldName.Substring(0, FieldName.Length - 1) + ")"
                + "values(" + FieldValue.Substring(0, FieldValue.Length - 1) + ")";

            if (MyConn.ExecuteNoQuery(sql) < 0)
            {
                throw new Exception("新增失败");
            }
            else
            {
                if (AutoField != null)
                {
                    try
                    {
                        object objID = MyConn.ExecuteScalar("SELECT @@IDENTITY");
                        if (objID != null)
                            AutoField.SetValue(ARow, Convert.ChangeType(objID, AutoField.FieldType));
                        FieldAttribute[] fac = (FieldAttribute[])AutoField.GetCustomAttributes(Type.GetType("Milario.ORMaperBuilder.ORMaperWebServiceBase.FieldAttribute"), false);
                        if (fac[0].IsPK)
                            PkVal += fac[0].FieldName + "｜" + objID.ToString() + "＃";
                    }
                    catch (Exception e)
                    {
                        throw new Exception("新增失败:" + e.Message);
                    }
                }
                ARow.Keys = PkVal.Length > 0 ? PkVal.Substring(0, PkVal.Length - 1) : PkVal;
                DbOperator.ClearObjPool(ARow.GetType());
                return ARow;
            }
        }
    }
}
