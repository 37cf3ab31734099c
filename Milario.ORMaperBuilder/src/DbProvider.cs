/*
 * Keeps one OleDb connection to a SQL Server database and a DataSet that mirrors its user tables,
 * changes that schema with DDL, and writes C# mapping classes from the mirror. ConnString must be
 * set first, because it opens the connection that every command uses. GetDbStruct then fills the
 * DataSet from sysobjects, sp_pkeys, sp_columns and sp_fkeys, and stores each column's committed
 * state in ExtendedProperties keys such as SavedName, TypeName and OperType. The edit methods run
 * DDL and then update the DataSet to match, while CommitTableChange turns per-column OperType
 * marks into ALTER statements inside one transaction. The export methods walk the DataSet's
 * relations and write .cs files into OutPutPath, using _Files and ExportedTables to stop the walk
 * from revisiting tables. A Config.xml in the current directory is created or loaded at
 * construction and holds the Style setting.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Collections;
using System.Data;
using System.Data.OleDb; 

namespace Milario.ORMaperBuilder
{
    /// <summary>
    /// All state here (connection, DataSet, output path, export trackers) lives on the instance, so
    /// callers that go through Instance share one copy of it.
    /// </summary>
    public class DbProvider
    {
        /// <summary>
        /// Built from the working directory at the moment the instance is created, so a later
        /// change of directory does not move the config file.
        /// </summary>
        private string ConfigPath = Environment.CurrentDirectory + "\\Config.xml";
        /// <summary>
        /// Filled by the constructor, either from the file or from a new skeleton; Style reads and
        /// writes it and saves it back to ConfigPath.
        /// </summary>
        private XmlDocument ConfigDoc=new XmlDocument();
        
        /// <summary>
        /// Created on the first read of Instance. The constructor is public, so an object made with
        /// new gets its own connection and DataSet rather than this one.
        /// </summary>
        private static DbProvider _Instance;
        /// <summary>
        /// Updated only after a new connection has opened successfully, so it holds the last string
        /// that worked.
        /// </summary>
        private string _ConnString = String.Empty;
        /// <summary>
        /// Shared by every command in this class; it stays null until ConnString is given a
        /// non-blank value.
        /// </summary>
        private OleDbConnection conn;

        /// <summary>
        /// Lazily creates the single shared provider on first access and returns the same object
        /// afterwards.
        /// </summary>
        public static DbProvider Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new DbProvider();
                }
                return _Instance;
            }
        }

        /// <summary>
        /// The schema mirror that edit and export methods read. GetDbStruct disposes it and assigns
        /// a new DataSet, so a reference taken from NowDataSet before that call still points to the
        /// old object.
        /// </summary>
        DataSet ds = new DataSet("ORMaper");
        /// <summary>
        /// Exposes the current mirror; read it again after GetDbStruct to get the replacement
        /// DataSet.
        /// </summary>
        public DataSet NowDataSet
        {
            get { return ds; }
        }

        /// <summary>
        /// Escapes a name for use inside double-quoted identifiers by doubling each double quote,
        /// for example a"b becomes a""b; null comes back as null.
        /// </summary>
        private static string SafeName(string AName)
        {
            return AName == null ? AName : AName.Replace("\"", "\"\"");
        }

        /// <summary>
        /// Escapes a name for use inside [ ] brackets by doubling each closing bracket, for example
        /// col]x becomes col]]x; null comes back as null.
        /// </summary>
        private static string SafeColumn(string AName)
        {
            return AName == null ? AName : AName.Replace("]", "]]");
        }

        /// <summary>
        /// Escapes a value for a single-quoted SQL string literal by doubling each apostrophe, so
        /// O'Brien becomes O''Brien; null comes back as null.
        /// </summary>
        private static string SafeText(string AValue)
        {
            return AValue == null ? AValue : AValue.Replace("'", "''");
        }

        #region 修改数据库结构操作函数

        /// <summary>
        /// Replaces the table's primary key in the database and in the DataSet. It throws before
        /// any SQL runs when no key columns are given or the table is not in the mirror.
        /// </summary>
        public void SetPrimaryKey(string ATableName, DataColumn[] AKeys)
        {
            if (AKeys == null || AKeys.Length == 0) throw new Exception("该表没有设置主键");
            DataTable dt = ds.Tables[ATableName];
            if (dt == null) throw new Exception("未找到该表");

            // The drop runs first so that a key already present does not block the add. The key is
            // dropped by the name GetDbStruct read (PkName), else by PK_<table>. If no such
            // constraint exists, the drop fails and the error is swallowed on purpose.
            string PkName = dt.ExtendedProperties.Contains("PkName") ? dt.ExtendedProperties["PkName"].ToString() : "PK_" + ATableName.Trim();
            // The constraint name is quoted with SafeName, the same quoting used for the table
            // name.
            string FCmd = "alter table \"" + SafeName(ATableName) + "\" drop constraint \"" + SafeName(PkName) + "\"";
            // One command object is reused for the drop and then the add by changing CommandText,
            // and it is disposed in the finally block.
            OleDbCommand tc = new OleDbCommand(FCmd, conn);
            try
            {
                try
                {
                    tc.ExecuteNonQuery();
                }
                catch { }
                // The DataSet key is cleared as soon as the drop has been tried, so if the add
                // below fails the mirror shows no key.
                dt.PrimaryKey = null;
                // The new key always gets the name PK_ plus the trimmed table name, whatever the
                // old constraint was called.
                FCmd = "alter table \"" + SafeName(ATableName) + "\" add constraint \"PK_" + SafeName(ATableName.Trim()) + "\" PRIMARY KEY CLUSTERED (";
                // Each column is bracket-quoted and followed by a comma; the trailing comma is cut
                // off below.
                foreach (DataColumn Col in AKeys)
                {
                    FCmd = FCmd + "[" + SafeColumn(Col.ColumnName) + "],";
                }
                // Worked example: table Order with keys Id and Line gives alter table "Order" add
                // constraint "PK_Order" PRIMARY KEY CLUSTERED ([Id],[Line]) on [PRIMARY].
                FCmd = FCmd.Substring(0, FCmd.Length - 1) + ") on [PRIMARY]";
                tc.CommandText = FCmd;
                tc.ExecuteNonQuery();
                // The DataSet key is set only after the database accepted the new constraint.
                dt.PrimaryKey = AKeys;
                // Recording the new name lets the next SetPrimaryKey call drop this constraint by
                // its real name.
                dt.ExtendedProperties["PkName"] = "PK_" + ATableName.Trim();
            }
            finally
            {
                tc.Dispose();
            }
        }

        /// <summary>
        /// Rebuilds the foreign key from ATable (child) to AFTable (parent). Any existing relation
        /// to that parent is removed first. If the column arrays are null, empty or of different
        /// lengths, the method returns after that removal, so passing null columns just deletes the
        /// key.
        /// </summary>
        public void SetFKey(string ATable, string AFTable, DataColumn[] ACols, DataColumn[] AFCols)
        {
            DataTable dt = ds.Tables[ATable];
            if (dt == null) throw new Exception("未找到该表");
            // The argument order is reversed here: RmoveFKey takes the parent table first and the
            // child table second.
            RmoveFKey(AFTable, ATable);
            if (ACols == null || AFCols == null ||
                ACols.Length == 0 || AFCols.Length == 0 ||
                ACols.Length != AFCols.Length) return;
            // WITH NOCHECK adds the constraint without checking rows already in the table.
            // Example: ATable Item, AFTable Order, ACols OrderId, AFCols Id give alter table
            // "Item" with nocheck add constraint "FK_Item_Order" FOREIGN KEY ([OrderId])
            // REFERENCES "Order"([Id]).
            string FCmd = "alter table \"" + SafeName(ATable) + "\" with nocheck add constraint \"FK_" + SafeName(ATable.Trim()) + "_" + SafeName(AFTable) + "\" FOREIGN KEY (";
            foreach (DataColumn Col in ACols)
            {
                FCmd = FCmd + "[" + SafeColumn(Col.ColumnName) + "],";
            }
            // The child column list is closed here and the REFERENCES clause opens the parent
            // column list, which gets the same comma trimming below.
            FCmd = FCmd.Substring(0, FCmd.Length - 1) + ") REFERENCES \"" + SafeName(AFTable) + "\"(";
            foreach (DataColumn FCol in AFCols)
            {
                FCmd = FCmd + "[" + SafeColumn(FCol.ColumnName) + "],";
            }
            FCmd = FCmd.Substring(0, FCmd.Length - 1) + ")";
            OleDbCommand tc = new OleDbCommand(FCmd, conn);
            try
            {
                tc.ExecuteNonQuery();
                // The relation takes the same name as the constraint, so RmoveFKey can later drop
                // the constraint by the relation's name. The DataRelationCollection.Add overload
                // takes the parent columns first, then the child columns.
                dt.ParentRelations.Add("FK_" + ATable.Trim() + "_" + AFTable, AFCols, ACols);
            }
            finally
            {
                tc.Dispose();
            }
        }

        /// <summary>
        /// Drops the foreign key from ATable to AFTable, found through the DataSet rather than the
        /// database. The parent name match ignores case and surrounding spaces. Only the first
        /// matching relation is handled.
        /// </summary>
        public void RmoveFKey(string AFTable, string ATable)
        {
            DataTable dt = ds.Tables[ATable];
            if (dt == null) throw new Exception("未找到该表");
            string RelationName = "";
            foreach (DataRelation rel in dt.ParentRelations)
            {
                if (rel.ParentTable.TableName.Trim().ToUpper() == AFTable.Trim().ToUpper())
                {
                    RelationName = rel.RelationName;
                    break;
                }
            }
            // No matching relation means nothing is sent to the database and the mirror is left
            // unchanged.
            if (RelationName.Trim() == "") return;

            // The relation name is used as the constraint name; GetDbStruct and SetFKey both name
            // relations after their database constraints.
            string FCmd = "alter table \"" + SafeName(ATable) + "\" drop constraint \"" + SafeName(RelationName) + "\"";
            OleDbCommand tc = new OleDbCommand(FCmd, conn);
            try
            {
                tc.ExecuteNonQuery();
                // The relation is removed only when the DROP succeeded; if ExecuteNonQuery throws,
                // the mirror keeps it.
                dt.ParentRelations.Remove(RelationName);
            }
            finally
            {
                tc.Dispose();
            }
        }

        #region public void RestoreTable(DataColumn ACol)
        /// <summary>
        /// Resets a column's edited name, type, length, nullability and identity flag to the Saved
        /// values that were last recorded by GetDbStruct, AddTable or CommitTableChange. It changes
        /// only the DataSet and sends nothing to the database. A column without those
        /// ExtendedProperties makes the ToString call or the bool casts fail.
        /// </summary>
        public void RestoreTable(DataColumn ACol)
        {
            ACol.ColumnName = ACol.ExtendedProperties["SavedName"].ToString();
            ACol.ExtendedProperties["TypeName"] = ACol.ExtendedProperties["SavedType"];
            ACol.ExtendedProperties["DataLength"] = ACol.ExtendedProperties["SavedLen"];
            ACol.AllowDBNull = (bool)ACol.ExtendedProperties["SavedIsNull"] ;
            ACol.AutoIncrement = (bool)ACol.ExtendedProperties["SaveAuto"] ;
        }
        #endregion

        /// <summary>
        /// 增加表
        /// </summary>
        /// <param name="ATableName"></param>
        #region public DataTable AddTable(string ATableName)
        public DataTable AddTable(string ATableName)
        {
            // SQL Server needs at least one column to create a table, so the table starts with a
            // placeholder column "Default Field" char(10) not null.
            string TCmd = "create table \"" + SafeName(ATableName) + "\"(\"Default Field\" char(10) not null)";
            OleDbCommand tc = new OleDbCommand(TCmd, conn);
            try
            {
                tc.ExecuteNonQuery();
                // The mirror table gets the same placeholder column, with Saved values equal to
                // the current ones and an empty OperType, so CommitTableChange sees no pending
                // change for it.
                DataTable NewTable = new DataTable(ATableName);
                DataColumn DefaultCol = new DataColumn("Default Field", typeof(string));
                DefaultCol.ExtendedProperties.Add("OperType", "");
                DefaultCol.ExtendedProperties.Add("SavedName", "Default Field");
                DefaultCol.ExtendedProperties.Add("SavedType", "char");
                DefaultCol.ExtendedProperties.Add("SavedLen", "10");
                DefaultCol.ExtendedProperties.Add("SavedIsNull", false);
                DefaultCol.ExtendedProperties.Add("SaveAuto", false);
                DefaultCol.ExtendedProperties.Add("DataLength", "10");
                DefaultCol.ExtendedProperties.Add("TypeName", "char");
                DefaultCol.AllowDBNull = false;
                NewTable.Columns.Add(DefaultCol);
                ds.Tables.Add(NewTable);
                return NewTable;
            }
            catch
            {
                return null;
            }
            finally
            {
                tc.Dispose();
            }
        }
        #endregion
        /// <summary>
        /// 变更表名
        /// </summary>
        /// <param name="AOldName"></param>
        /// <param name="ANewName"></param>
        #region public void UpdateTabelName(string AOldName, string ANewName)
        public void UpdateTabelName(string AOldName,string ANewName)
        {
            // sp_rename takes both names as string literals, so they are escaped with SafeText
            // rather than quoted as identifiers. Example: Orders to Order gives EXEC sp_rename
            // 'Orders','Order'.
            string FCmd = "EXEC sp_rename '" + SafeText(AOldName) + "','" + SafeText(ANewName) + "'";
            OleDbCommand tc = new OleDbCommand(FCmd, conn);
            try
            {
                tc.ExecuteNonQuery();
                // Renaming the existing DataTable object, rather than rebuilding it, keeps its
                // columns and relations attached.
                ds.Tables[AOldName].TableName = ANewName;
            }
            finally
            {
                tc.Dispose();
            }
        }
        #endregion

        /// <summary>
        /// 删除表
        /// </summary>
        /// <param name="ATableName"></param>
        #region public void DeleteTable(string ATableName)
        public void DeleteTable(string ATableName)
        {
            // Example: table Order gives drop table "Order".
            string FCmd = "drop table \"" + SafeName(ATableName) + "\"";
            OleDbCommand tc = new OleDbCommand(FCmd, conn);
            try
            {
                tc.ExecuteNonQuery();
                // The table is removed from the DataSet only after the DROP succeeds, with the
                // relations and constraints that link it to its parents.
                ds.Tables[ATableName].ParentRelations.Clear();
                ds.Tables[ATableName].Constraints.Clear();
                // The DataTable is removed only after its parent relations and constraints have
                // been cleared.
                ds.Tables.Remove(ds.Tables[ATableName]);
            }
            finally
            {
                tc.Dispose();
            }
        }
        #endregion
        /// <summary>
        /// 提交改变
        /// </summary>
        /// <param name="ATable"></param> 
        #region public void CommitTableChange(DataTable ATable)
        public void CommitTableChange(DataTable ATable)
        {
            // All DDL for this table runs in one transaction. Any exception rolls back every
            // statement already sent and is rethrown as a new Exception that carries only the
            // message.
            OleDbTransaction trans = conn.BeginTransaction();
            try
            {
                // For each column, the TypeName is first resolved to a CLR type and to a flag that
                // says whether a length can be given, and then the DDL chosen by the column's
                // OperType is built.
                foreach (DataColumn Col in ATable.Columns)
                {
                    string FCmd = "";
                    bool AllowLenChange = false;
                    // GetDataType returns its cached array, so calling it once per column does not
                    // rebuild the table.
                    FieldInfo[] FInfo = GetDataType();
                    foreach (FieldInfo FType in FInfo)
                    {
                        // Type names are compared trimmed and upper-cased, so NVARCHAR matches the
                        // nvarchar entry. If no entry matches, DataType stays as it was and
                        // AllowLenChange stays false, so no length is written.
                        if (FType.DataType.Trim().ToUpper() == Col.ExtendedProperties["TypeName"].ToString().Trim().ToUpper())
                        {
                            AllowLenChange = FType.AllowLenChange;
                            try
                            {
                                // If assigning the mapped type throws, or the column is left
                                // without a type, the column falls back to System.String.
                                Col.DataType = FType.TransType;
                            }
                            catch
                            {
                                Col.DataType = Type.GetType("System.String"); 
                            }
                            if (Col.DataType != null) { break; }
                            else
                            {
                                Col.DataType = Type.GetType("System.String"); 
                                break;
                            }
                        }
                    }

                    // OperType is set by other code: 1>1 adds the column, 1=1 alters an existing
                    // column and may rename it, 1<1 drops it. Any other value produces no
                    // statement.
                    switch (Col.ExtendedProperties["OperType"].ToString().Trim())
                    {
                        case "1>1":
                            // A non-identity column is added as nullable first. When it must be
                            // NOT NULL, a second statement, joined with '|', alters it afterwards.
                            if (!Col.AutoIncrement)
                            {
                                // Example: table T, column Name, TypeName nvarchar, DataLength 20,
                                // AllowDBNull false gives alter table "T" add "Name" nvarchar(20)
                                // null|alter table "T" alter column"Name" nvarchar(20) not null.
                                FCmd = "alter table \"" + SafeName(ATable.TableName) + "\" add \"" + SafeName(Col.ColumnName) + "\" " + Col.ExtendedProperties["TypeName"].ToString();
                                if (AllowLenChange) FCmd = FCmd + "(" + Col.ExtendedProperties["DataLength"].ToString() + ")";
                                FCmd = FCmd + " null";
                                if (!Col.AllowDBNull)
                                {
                                    FCmd += "|";
                                    FCmd = FCmd + "alter table \"" + SafeName(ATable.TableName) + "\" alter column\"" + SafeName(Col.ColumnName) + "\" " + Col.ExtendedProperties["TypeName"].ToString();
                                    if (AllowLenChange) FCmd = FCmd + "(" + Col.ExtendedProperties["DataLength"].ToString() + ")";
                                    FCmd = FCmd + " not null";
                                }
                            }
                            else
                                FCmd = "alter table \"" + SafeName(ATable.TableName) + "\" add \"" + SafeName(Col.ColumnName) + "\" " + Col.ExtendedProperties["TypeName"].ToString() + " not null IDENTITY (1,1)";
                            break;
                        case "1=1":
                            // The ALTER uses SavedName, the name the column still has in the
                            // database, because any rename is queued after it.
                            FCmd = "alter table \"" + SafeName(ATable.TableName) + "\" alter column \"" + SafeName(Col.ExtendedProperties["SavedName"].ToString()) + "\" " + Col.ExtendedProperties["TypeName"].ToString();
                            if (AllowLenChange) FCmd = FCmd + "(" + Col.ExtendedProperties["DataLength"].ToString() + ")";
                            FCmd = FCmd + " " + (Col.AllowDBNull ? "null" : "not null");

                            // The rename runs only when the names differ after upper-casing, so a
                            // change that only alters letter case is not sent. Example: SavedName
                            // Nm, ColumnName Name, varchar 30 nullable gives alter table "T" alter
                            // column "Nm" varchar(30) null|EXECUTE sp_rename 'T.Nm', 'Name',
                            // 'COLUMN'.
                            if (Col.ColumnName.Trim().ToUpper() != Col.ExtendedProperties["SavedName"].ToString().Trim().ToUpper())
                            {
                                FCmd = FCmd + "|EXECUTE sp_rename '" + SafeText(ATable.TableName + "." + Col.ExtendedProperties["SavedName"].ToString()) + "', '" + SafeText(Col.ColumnName) + "', 'COLUMN'";
                            }
                            break;
                        case "1<1":
                            // Dropping by SavedName targets the database column even if the column
                            // was renamed in the DataSet before it was marked for deletion.
                            FCmd = "alter table \"" + SafeName(ATable.TableName) + "\" drop column \"" + SafeName(Col.ExtendedProperties["SavedName"].ToString()) + "\"";
                            break;
                        // Columns with no recognised OperType send nothing, and their Saved values
                        // are not touched below.
                        default:

                            break;
                    }
                    if (FCmd != "")
                    {
                        // The '|' separator turns one column's change into statements that run in
                        // the order they were built.
                        string[] TCmds = FCmd.Split('|');
                        foreach (string TCmd in TCmds)
                        {
                            OleDbCommand tc = null;
                            try
                            {
                                // Each command carries the open transaction; OleDb refuses to run
                                // a command on a connection with a pending transaction unless the
                                // command is enlisted in it.
                                tc = new OleDbCommand(TCmd, conn, trans);
                                tc.ExecuteNonQuery();
                            }
                            finally
                            {
                                tc.Dispose();
                            }
                        }
                        // After this column's statements succeed, the Saved values are set to the
                        // current values, and RestoreTable will then revert to these.
                        Col.ExtendedProperties["SavedName"] = Col.ColumnName;
                        Col.ExtendedProperties["SavedType"] = Col.ExtendedProperties["TypeName"];
                        Col.ExtendedProperties["SavedLen"] = Col.ExtendedProperties["DataLength"];
                        Col.ExtendedProperties["SavedIsNull"] = Col.AllowDBNull;
                        Col.ExtendedProperties["SaveAuto"] = Col.AutoIncrement;
                    }

                }
                // The commit runs only after every column's statements have run without an
                // exception.
                trans.Commit();
            }
            catch (Exception ex)
            {
                trans.Rollback();
                // A new Exception is thrown with only the message, so callers see neither the
                // original exception type nor its stack trace.
                throw new Exception(ex.Message);
            }

        }
        #endregion

        /// <summary>
        /// Cache for GetDataType, built on the first call. The same array is returned to every
        /// caller afterwards.
        /// </summary>
        FieldInfo[] MyFieldInfo;
        /// <summary>
        /// Maps SQL Server type names to the flags and CLR types that CommitTableChange uses.
        /// TransType is the type given to DataColumn.DataType.
        /// </summary>
        public FieldInfo[] GetDataType()
        {
            if (MyFieldInfo == null)
            {
                // 24 entries. AllowLenChange is true for binary, char, nchar, nvarchar, varbinary
                // and varchar, and only these get a (length) in the generated DDL. AllowAuto is
                // true for bigint, int, smallint and tinyint.
                MyFieldInfo = new FieldInfo[24];
                MyFieldInfo[0].DataType = "bigint";
                MyFieldInfo[0].AllowAuto = true;
                MyFieldInfo[0].AllowLenChange = false;
                MyFieldInfo[0].TransType = Type.GetType("System.Int64");
                MyFieldInfo[0].DefaultLen = 8;

                MyFieldInfo[1].DataType = "binary";
                MyFieldInfo[1].AllowAuto = false;
                MyFieldInfo[1].AllowLenChange = true;
                MyFieldInfo[1].TransType = Type.GetType("System.Byte[]");
                MyFieldInfo[1].DefaultLen = 50;

                MyFieldInfo[2].DataType = "bit";
                MyFieldInfo[2].AllowAuto = false;
                MyFieldInfo[2].AllowLenChange = false;
                MyFieldInfo[2].DefaultLen = 1;
                MyFieldInfo[2].TransType = Type.GetType("System.Boolean");

                // char, nchar, ntext, nvarchar, text, timestamp, varchar and uniqueidentifier set
                // no TransType, so CommitTableChange meets its String fallback path for them.
                MyFieldInfo[3].DataType = "char";
                MyFieldInfo[3].AllowAuto = false;
                MyFieldInfo[3].AllowLenChange = true;
                MyFieldInfo[3].DefaultLen = 10;
                
                MyFieldInfo[4].DataType = "datetime";
                MyFieldInfo[4].AllowAuto = false;
                MyFieldInfo[4].AllowLenChange = false;
                MyFieldInfo[4].DefaultLen = 8;
                MyFieldInfo[4].TransType = Type.GetType("System.DateTime");
                
                // decimal and numeric have AllowLenChange false, so the DDL for them carries no
                // precision or scale.
                MyFieldInfo[5].DataType = "decimal";
                MyFieldInfo[5].AllowAuto = false;
                MyFieldInfo[5].AllowLenChange = false;
                MyFieldInfo[5].DefaultLen = 9;
                MyFieldInfo[5].TransType = Type.GetType("System.Decimal");
                
                MyFieldInfo[6].DataType = "float";
                MyFieldInfo[6].AllowAuto = false;
                MyFieldInfo[6].AllowLenChange = false;
                MyFieldInfo[6].DefaultLen = 8;
                MyFieldInfo[6].TransType = Type.GetType("System.Double");
                
                MyFieldInfo[7].DataType = "image";
                MyFieldInfo[7].AllowAuto = false;
                MyFieldInfo[7].AllowLenChange = false;
                MyFieldInfo[7].DefaultLen = 16;
                MyFieldInfo[7].TransType = Type.GetType("System.Byte[]");
                
                MyFieldInfo[8].DataType = "int";
                MyFieldInfo[8].AllowAuto = true;
                MyFieldInfo[8].AllowLenChange = false;
                MyFieldInfo[8].DefaultLen = 4;
                MyFieldInfo[8].TransType = Type.GetType("System.Int32");
                
                MyFieldInfo[9].DataType = "money";
                MyFieldInfo[9].AllowAuto = false;
                MyFieldInfo[9].AllowLenChange = false;
                MyFieldInfo[9].DefaultLen = 8;
                MyFieldInfo[9].TransType = Type.GetType("System.Decimal");
                
                MyFieldInfo[10].DataType = "nchar";
                MyFieldInfo[10].AllowAuto = false;
                MyFieldInfo[10].AllowLenChange = true;
                MyFieldInfo[10].DefaultLen = 10;
                
                MyFieldInfo[11].DataType = "ntext";
                MyFieldInfo[11].AllowAuto = false;
                MyFieldInfo[11].AllowLenChange = false;
                MyFieldInfo[11].DefaultLen = 16;
                
                MyFieldInfo[12].DataType = "numeric";
                MyFieldInfo[12].AllowAuto = false;
                MyFieldInfo[12].AllowLenChange = false;
                MyFieldInfo[12].DefaultLen = 9;
                MyFieldInfo[12].TransType = Type.GetType("System.Decimal");
                
                MyFieldInfo[13].DataType = "nvarchar";
                MyFieldInfo[13].AllowAuto = false;
                MyFieldInfo[13].AllowLenChange = true;
                MyFieldInfo[13].DefaultLen = 50;
                
                MyFieldInfo[14].DataType = "real";
                MyFieldInfo[14].AllowAuto = false;
                MyFieldInfo[14].AllowLenChange = false;
                MyFieldInfo[14].DefaultLen = 4;
                MyFieldInfo[14].TransType = Type.GetType("System.Single");
                
                MyFieldInfo[15].DataType = "smalldatetime";
                MyFieldInfo[15].AllowAuto = false;
                MyFieldInfo[15].AllowLenChange = false;
                MyFieldInfo[15].DefaultLen = 4;
                MyFieldInfo[15].TransType = Type.GetType("System.DateTime");
                
                MyFieldInfo[16].DataType = "smallint";
                MyFieldInfo[16].AllowAuto = true;
                MyFieldInfo[16].AllowLenChange = false;
                MyFieldInfo[16].DefaultLen = 2;
                MyFieldInfo[16].TransType = Type.GetType("System.Int16");
                
                MyFieldInfo[17].DataType = "smallmoney";
                MyFieldInfo[17].AllowAuto = false;
                MyFieldInfo[17].AllowLenChange = false;
                MyFieldInfo[17].DefaultLen = 4;
                MyFieldInfo[17].TransType = Type.GetType("System.Decimal");
                
                MyFieldInfo[18].DataType = "text";
                MyFieldInfo[18].AllowAuto = false;
                MyFieldInfo[18].AllowLenChange = false;
                MyFieldInfo[18].DefaultLen = 16;
                
                MyFieldInfo[19].DataType = "timestamp";
                MyFieldInfo[19].AllowAuto = false;
                MyFieldInfo[19].AllowLenChange = false;
                MyFieldInfo[19].DefaultLen = 8;
                
                // tinyint is mapped to Int16 here.
                MyFieldInfo[20].DataType = "tinyint";
                MyFieldInfo[20].AllowAuto = true;
                MyFieldInfo[20].AllowLenChange = false;
                MyFieldInfo[20].DefaultLen = 1;
                MyFieldInfo[20].TransType = Type.GetType("System.Int16");
                
                MyFieldInfo[21].DataType = "varbinary";
                MyFieldInfo[21].AllowAuto = false;
                MyFieldInfo[21].AllowLenChange = true;
                MyFieldInfo[21].DefaultLen = 50;
                MyFieldInfo[21].TransType = Type.GetType("System.Byte[]");
                
                MyFieldInfo[22].DataType = "varchar";
                MyFieldInfo[22].AllowAuto = false;
                MyFieldInfo[22].AllowLenChange = true;
                MyFieldInfo[22].DefaultLen = 50;
                
                MyFieldInfo[23].DataType = "uniqueidentifier";
                MyFieldInfo[23].AllowAuto = false;
                MyFieldInfo[23].AllowLenChange = false;
                MyFieldInfo[23].DefaultLen = 16;
                
            }
            return MyFieldInfo;
        }
        #endregion

        /// <summary>
        /// Reads or writes the Style attribute of the first Style element in the config document.
        /// Every set saves the whole file to ConfigPath at once.
        /// </summary>
        public string Style
        {
            get
            {
                XmlNode node = ConfigDoc.SelectSingleNode("//Style");
                return node.Attributes["Style"].Value;
            }
            set
            {
                XmlNode node = ConfigDoc.SelectSingleNode("//Style");
                node.Attributes["Style"].Value = value;
                ConfigDoc.Save(ConfigPath);
            }
        }

        /// <summary>
        /// Setting a non-blank string opens a new connection that all later commands use. A blank
        /// string is ignored and leaves the current connection as it is.
        /// </summary>
        public string ConnString
        {
            get{return _ConnString;}
            set
            {
                if (value.Trim() != "")
                {
                    // The previous connection is closed and disposed only when it is currently
                    // open.
                    if (conn != null && conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                        conn.Dispose();
                    }
                    // conn is replaced before Open, so if Open throws, conn holds the new unopened
                    // connection while _ConnString keeps the previous string.
                    conn = new OleDbConnection(value);
                    try
                    {
                        // DoEvents lets the Windows Forms message loop handle pending messages
                        // around the blocking Open.
                        System.Windows.Forms.Application.DoEvents();
                        conn.Open();
                        System.Windows.Forms.Application.DoEvents();
                        _ConnString = value;
                        System.Windows.Forms.Application.DoEvents();
                    }
                    catch (Exception ex)
                    {
                        Console.Write(ex.Message);
                        // The error is written to the console and rethrown as a new Exception that
                        // carries only the message.
                        throw new Exception(ex.Message);
                    }
                }
            }
        }
        /// <summary>
        /// When Config.xml is missing, a skeleton with empty Connection String and Style attributes
        /// is written and used; otherwise the file is loaded, and malformed XML makes Load throw.
        /// </summary>
        public DbProvider()
        {
            if (!File.Exists(ConfigPath))
            {
                ConfigDoc.InnerXml = "<ORMaper><Connection String='' /><Style Style='' /></ORMaper>";
                ConfigDoc.Save(ConfigPath);
                _ConnString = "";
                return;
            }
            ConfigDoc.Load(ConfigPath);
        }
        /// <summary>
        /// Lists user tables by reading sysobjects rows of type 'U'. It returns null, not an empty
        /// array, when there are none.
        /// </summary>
        private string[] GetTabels()
        {
            string TableCmd = "select name from sysobjects where type = 'U'";
            OleDbCommand tableCmd = new OleDbCommand(TableCmd, conn);
            OleDbDataReader tb = tableCmd.ExecuteReader();
            if (tb == null) return null;
            ArrayList tables=new ArrayList ();
            while (tb.Read())
            {
                tables.Add(tb.GetString(0));
            }
            // The reader is closed before its command is disposed, and all names have been copied
            // into the list by then.
            tb.Close();
            tableCmd.Dispose();
            if (tables.Count > 0)
            {
                string[] AllTables = new string[tables.Count];
                for (int i = 0; i < tables.Count; i++)
                { AllTables[i] = (string)tables[i]; }
                return AllTables;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Rebuilds the mirror in four passes over the same table list: empty tables with their
        /// columns, then primary keys, then column metadata, then foreign-key relations. The passes
        /// must run in this order, because each later pass looks up tables and columns that the
        /// first pass created. With no user tables it returns null and keeps the existing DataSet.
        /// </summary>
        public DataSet GetDbStruct()
        {
            string[] AllTables = GetTabels();
            if (AllTables != null)
            {
                try
                {
                    // Failures while disposing the old DataSet are ignored so the rebuild can go
                    // on.
                    ds.Dispose();
                }
                catch { }
                ds = new DataSet("ORMaper");
                OleDbCommand cmdOne;
                OleDbDataAdapter adp;
                foreach (string TableName in AllTables)
                {
                    try
                    {
                        // The condition 1=2 returns no rows, so Fill creates each table with its
                        // columns and types but no data. A table whose query fails is skipped in
                        // this pass.
                        cmdOne = new OleDbCommand("select * from \"" + SafeName(TableName) + "\" where 1=2", conn);
                        adp = new OleDbDataAdapter(cmdOne);
                        adp.Fill(ds, TableName);
                        adp.Dispose();
                        cmdOne.Dispose();
                    }
                    catch { }
                }
                foreach (string TableName in AllTables)
                {
                    // sp_pkeys returns one row per key column, each with COLUMN_NAME and PK_NAME.
                    cmdOne = new OleDbCommand("exec sp_pkeys \"" + SafeName(TableName) + "\"", conn);
                    OleDbDataReader PkeyReader = cmdOne.ExecuteReader();
                    if (PkeyReader != null)
                    {
                        try
                        {
                            ArrayList PColList = new ArrayList();
                            while (PkeyReader.Read())
                            {
                                // Key columns are collected in the order the procedure returns
                                // them; PkName is set on every row, and all rows carry the same
                                // constraint name.
                                PColList.Add(ds.Tables[TableName].Columns[PkeyReader["COLUMN_NAME"].ToString()]);
                                ds.Tables[TableName].ExtendedProperties["PkName"] = PkeyReader["PK_NAME"].ToString();
                            }
                            if (PColList.Count == 0)
                            {
                                // The reader is closed here because continue skips the Close after
                                // the try block.
                                PkeyReader.Close();
                                continue;
                            }
                            DataColumn[] PColArray = new DataColumn[PColList.Count];
                            for (int k = 0; k < PColArray.Length; k++)
                            {
                                PColArray[k] = (DataColumn)PColList[k];
                            }
                            // Setting PrimaryKey on a DataTable also makes those columns unique
                            // and non-nullable in the DataSet.
                            ds.Tables[TableName].PrimaryKey = PColArray;
                        }
                        catch (Exception EX)
                        {
                            Console.Write(EX.Message);
                        }
                        PkeyReader.Close();
                    }

                }
                foreach (string TableName in AllTables)
                {
                    // sp_columns returns one row per column, with TYPE_NAME, LENGTH and
                    // IS_NULLABLE, for building the ExtendedProperties that the edit methods rely
                    // on.
                    cmdOne = new OleDbCommand("exec sp_columns \"" + SafeName(TableName) + "\"", conn);
                    OleDbDataReader ColumnReader = cmdOne.ExecuteReader();
                    if (ColumnReader != null)
                    {
                        try
                        {
                            while (ColumnReader.Read())
                            {
                                // Only the first word of TYPE_NAME is kept, so "int identity"
                                // becomes int, which matches the names in GetDataType.
                                string FieldType = ColumnReader["TYPE_NAME"].ToString().Trim().Split(' ')[0];
                                // ExtendedProperties.Add throws on an existing key; each column
                                // here comes from the new DataSet, so each key is added once.
                                // OperType starts empty, so nothing is pending.
                                ds.Tables[TableName].Columns[ColumnReader["COLUMN_NAME"].ToString()].ExtendedProperties.Add("OperType", "");
                                ds.Tables[TableName].Columns[ColumnReader["COLUMN_NAME"].ToString()].ExtendedProperties.Add("SavedName", ColumnReader["COLUMN_NAME"].ToString());
                                ds.Tables[TableName].Columns[ColumnReader["COLUMN_NAME"].ToString()].ExtendedProperties.Add("SavedType", FieldType);
                                // LENGTH is stored as a trimmed string, both as SavedLen and as
                                // the editable DataLength, because CommitTableChange pastes it
                                // straight into DDL.
                                ds.Tables[TableName].Columns[ColumnReader["COLUMN_NAME"].ToString()].ExtendedProperties.Add("SavedLen", ColumnReader["LENGTH"].ToString().Trim());

                                ds.Tables[TableName].Columns[ColumnReader["COLUMN_NAME"].ToString()].ExtendedProperties.Add("DataLength", ColumnReader["LENGTH"].ToString().Trim());
                                ds.Tables[TableName].Columns[ColumnReader["COLUMN_NAME"].ToString()].ExtendedProperties.Add("TypeName", FieldType);
                                // IS_NULLABLE is compared as upper-cased text; only YES makes the
                                // column nullable.
                                ds.Tables[TableName].Columns[ColumnReader["COLUMN_NAME"].ToString()].AllowDBNull = ColumnReader["IS_NULLABLE"].ToString().Trim().ToUpper() == "YES" ? true : false;

                                // The identity marker comes from the full TYPE_NAME, for example
                                // "int identity" sets AutoIncrement.
                                if (ColumnReader["TYPE_NAME"].ToString().Trim().IndexOf("identity") >= 0)
                                {
                                    ds.Tables[TableName].Columns[ColumnReader["COLUMN_NAME"].ToString()].AutoIncrement = true;
                                }
                                // SavedIsNull and SaveAuto are read after AllowDBNull and
                                // AutoIncrement have been set, so they match the database.
                                ds.Tables[TableName].Columns[ColumnReader["COLUMN_NAME"].ToString()].ExtendedProperties.Add("SavedIsNull", ds.Tables[TableName].Columns[ColumnReader["COLUMN_NAME"].ToString()].AllowDBNull);
                                ds.Tables[TableName].Columns[ColumnReader["COLUMN_NAME"].ToString()].ExtendedProperties.Add("SaveAuto", ds.Tables[TableName].Columns[ColumnReader["COLUMN_NAME"].ToString()].AutoIncrement);
                            }
                        }
                        finally
                        {
                            ColumnReader.Close();
                        }
                    }

                }

                // sp_fkeys, called with this table as the referenced table, returns one row per
                // column of each foreign key that points at it. An error for one table goes to the
                // console and the next table is still processed.
                foreach (string TableName in AllTables)
                {
                    try
                    {
                        cmdOne = new OleDbCommand("exec sp_fkeys \"" + SafeName(TableName) + "\"", conn);
                        OleDbDataReader FKeyReader = cmdOne.ExecuteReader();
                        if (FKeyReader == null) continue;
                        try
                        {
                            // Rows are grouped by FK_NAME. Each entry is a string "referencing
                            // table|referenced column|referencing column", so a composite key
                            // gives several entries under one name.
                            Hashtable FKList = new Hashtable();
                            while (FKeyReader.Read())
                            {
                                DataTable dt = ds.Tables[FKeyReader["FKTABLE_NAME"].ToString()];
                                if (!FKList.Contains(FKeyReader["FK_NAME"].ToString()))
                                {
                                    ArrayList ColList = new ArrayList();
                                    FKList.Add(FKeyReader["FK_NAME"].ToString(), ColList);
                                }
                                ((ArrayList)FKList[FKeyReader["FK_NAME"].ToString()]).Add(dt.TableName + "|" + FKeyReader["PKCOLUMN_NAME"].ToString() + "|" + FKeyReader["FKCOLUMN_NAME"].ToString());
                            }
                            // Hashtable order is not defined, so the relations of one table are
                            // added in no fixed order.
                            foreach (DictionaryEntry FK in FKList)
                            {
                                ArrayList FKCols = (ArrayList)FK.Value;
                                DataColumn[] DColArray = new DataColumn[FKCols.Count];
                                DataColumn[] PColArray = new DataColumn[FKCols.Count];
                                for (int k = 0; k < FKCols.Count; k++)
                                {
                                    string[] FKInfo = ((string)FKCols[k]).Split('|');
                                    // DColArray gets the columns of the table being scanned (the
                                    // referenced side, from PKCOLUMN_NAME); PColArray gets the
                                    // columns of the referencing table, from FKCOLUMN_NAME.
                                    DColArray[k] = ds.Tables[TableName].Columns[FKInfo[1]];
                                    PColArray[k] = ds.Tables[FKInfo[0]].Columns[FKInfo[2]];
                                }
                                // The first array is the parent side of the relation. By default
                                // the add also creates a unique constraint on the parent columns
                                // and a foreign-key constraint on the child table. The relation
                                // takes the database constraint name, which RmoveFKey relies on.
                                ds.Tables[TableName].ChildRelations.Add(FK.Key.ToString(), DColArray, PColArray);
                            }

                        }
                        catch (Exception ex1)
                        {
                            Console.Write(ex1.Message);
                        }
                        FKeyReader.Close();

                    }
                    catch (Exception ex2)
                    {
                        Console.Write(ex2.Message);
                    }
                }


                return ds;
            }
            else
            {
                return null;
            }

        }

        /// <summary>
        /// Returns null when the mirror has no table with that name.
        /// </summary>
        public DataTable GetTable(string AName)
        {
            return ds.Tables[AName];
        }

        /// <summary>
        /// Creates the output directory if needed and exports every table through the overload that
        /// reports progress to ALabel. Both trackers are then cleared, so the next export writes
        /// everything again.
        /// </summary>
        public void ExportSourceFile(System.Windows.Forms.RichTextBox ALabel)
        {
            if (!Directory.Exists(_OutPutPath))
                Directory.CreateDirectory(_OutPutPath);
            foreach (DataTable table in ds.Tables)
            {
                ExportSingleTable(table, ALabel);
            }
            _Files.Clear();
            ExportedTables.Clear();
        }

        /// <summary>
        /// Default output folder, taken from the working directory when the instance is created.
        /// </summary>
        private string _OutPutPath = Environment.CurrentDirectory + "\\UserDatabase";

        /// <summary>
        /// Setting a path creates the directory at once; CreateDirectory does nothing if it already
        /// exists.
        /// </summary>
        public string OutPutPath
        {
            get
            {
                return _OutPutPath;
            }
            set
            {
                _OutPutPath = value;
                Directory.CreateDirectory(_OutPutPath);
            }
        }

        /// <summary>
        /// Written as the namespace line of every generated file.
        /// </summary>
        public string DefaultNameSpace = "Milario.ORMaper";

        /// <summary>
        /// Full paths written during the current export, used by the relation-following exports to
        /// skip tables already written; ExportSourceFile, ExportWebServiceTables and reading Files
        /// clear it.
        /// </summary>
        ArrayList _Files = new ArrayList();

        /// <summary>
        /// Wraps each recorded path in a FileInfo and then clears the list, so a second read in a
        /// row returns an empty array.
        /// </summary>
        public FileInfo[] Files
        {
            get
            {
                if (_Files == null) return null;
                FileInfo[] fs = new FileInfo[_Files.Count];
                for (int i = 0; i < fs.Length; i++)
                {
                    fs[i] = new FileInfo((string)_Files[i]);
                }
                _Files.Clear();
                return fs;
            }
        }
        /// <summary>
        /// Exports one table by name through the overload that follows relations. It does not
        /// create the output directory.
        /// </summary>
        public void ExportSingleTable(string ATableName)
        {
            ExportSingleTable(ds.Tables[ATableName]);
        }

        /// <summary>
        /// 导出文件
        /// </summary>
        /// <param name="ATable"></param>
        private void ExportSingleTable(DataTable ATable)
        {
            // A DisplayExpression of exactly 1>2 excludes a table from export. Any other non-blank
            // DisplayExpression marks the table as attached, which the generators read as a
            // request for an object pool.
            if (ATable.DisplayExpression == "1>2") return;
            FileStream fs = null;
            StreamWriter sw = null;
            try
            {
                // The path is recorded after writing and before recursing, so a cycle of related
                // tables stops when it reaches a table already written.
                if (_Files.Contains(OutPutPath + "\\" + ATable.TableName + ".cs")) 
                    return;
                // FileMode.Create overwrites an existing file, and Encoding.Unicode writes UTF-16
                // with a byte-order mark.
                fs = new FileStream(OutPutPath + "\\" + ATable.TableName + ".cs", FileMode.Create);
                sw = new StreamWriter(fs, System.Text.Encoding.Unicode);
                sw.WriteLine("using System;");
                sw.WriteLine("using Milario.ORMaperBuilder.ORMaperBase;");
                sw.WriteLine("namespace " + DefaultNameSpace);
                sw.WriteLine("{");
                sw.WriteLine("\t/// <summary>");
                sw.WriteLine("\t/// 表ENUM的DTO对象");
                sw.WriteLine("\t/// </summary>");
                sw.WriteLine("\t/// <remarks>Sample Author</remarks>");
                sw.WriteLine("\tpublic class " + ATable.TableName + " : MaperBase");
                sw.WriteLine("\t{");
                // The four writers must run in this order, because they emit the members of the
                // class body one after another.
                WriteConstructor(sw, ATable);
                WriteField(sw, ATable);
                WriteMethod(sw, ATable);
                WriteStaticMethod(sw, ATable);
                sw.WriteLine("\t}");
                sw.WriteLine("}");
                _Files.Add(OutPutPath + "\\" + ATable.TableName + ".cs");
                // Following both child and parent relations exports every table connected to this
                // one, each to its own file.
                foreach (DataRelation rel in ATable.ChildRelations)
                {
                    ExportSingleTable(rel.ChildTable);
                }
                foreach (DataRelation rel in ATable.ParentRelations)
                {
                    ExportSingleTable(rel.ParentTable);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("导出表" + ATable.TableName + "失败!原因:" + ex.Message);
            }
            finally
            {
                // Close runs inside a try, so when the method returned early or the FileStream
                // could not be created, the null writer does not raise an error out of finally.
                try
                {
                    sw.Close();
                    fs.Close();
                }
                catch { }
            }
        }

        /// <summary>
        /// Table names already handled by the ALabel overload in this export; a name is added
        /// before its file is written, so recursion stops at it.
        /// </summary>
        Hashtable ExportedTables = new Hashtable();

        /// <summary>
        /// Unlike the private overload, this one writes the file without checking _Files and
        /// follows only the first child relation and no parent relations. ExportSourceFile still
        /// reaches the remaining tables because it loops over all of them.
        /// </summary>
        public void ExportSingleTable(DataTable ATable, System.Windows.Forms.RichTextBox ALabel)
        {
            if (ATable.DisplayExpression == "1>2") return;
            FileStream fs = null;
            StreamWriter sw = null;
            try
            {
                if (ExportedTables.Contains(ATable.TableName)) return;
                ExportedTables.Add(ATable.TableName, null);
                foreach (DataRelation mDataRelation in ATable.ChildRelations)
                    {
                        ExportSingleTable(mDataRelation.ChildTable, ALabel);
                        break;
                    }
                // Progress and failure messages are appended to ALabel only when one is given.
                if (ALabel != null) ALabel.AppendText("正在建立文件:" + ATable.TableName + ".cs......\r\n");
                fs = new FileStream(OutPutPath + "\\" + ATable.TableName + ".cs", FileMode.Create);
                sw = new StreamWriter(fs, System.Text.Encoding.Unicode);
                sw.WriteLine("using System;");
                sw.WriteLine("using Milario.ORMaperBuilder.ORMaperBase;");
                sw.WriteLine("namespace " + DefaultNameSpace);
                sw.WriteLine("{");
                sw.WriteLine("\t/// <summary>");
                sw.WriteLine("\t/// 表ENUM的DTO对象");
                sw.WriteLine("\t/// </summary>");
                sw.WriteLine("\t/// <remarks>Sample Author</remarks>");
                sw.WriteLine("\tpublic class " + ATable.TableName + " : MaperBase");
                sw.WriteLine("\t{");
                WriteConstructor(sw, ATable);
                WriteField(sw, ATable);
                WriteMethod(sw, ATable);
                WriteStaticMethod(sw, ATable);
                sw.WriteLine("\t}");
                sw.WriteLine("}");
                if (ALabel != null) ALabel.AppendText("导出文件" + ATable.TableName + ".cs成功\r\n");
            }
            catch (Exception ex)
            {
                Console.Write(ex.Message);
                if (ALabel != null) ALabel.AppendText("导出文件" + ATable.TableName + ".cs失败!原因:" + ex.Message + "\r\n");
            }
            finally
            {
                try
                {
                    sw.Close();
                    fs.Close();
                }
                catch { }
            }
        }

        /// <summary>
        /// Writes two constructors. The public one marks a new row, sets TableName and wires the
        /// event handlers that WriteMethod generates. The private one takes one argument per column
        /// in ATable.Columns order; it is the constructor that generated list loading calls.
        /// </summary>
        private void WriteConstructor(StreamWriter AWriter, DataTable ATable)
        {
            // The AfterDeleteField handler is wired only for attached tables, matching
            // WriteMethod, which generates that handler only in the same case.
            bool IsAttach = ATable.DisplayExpression.Trim() != "";
            AWriter.WriteLine("\t\t#region 构造函数");
            AWriter.WriteLine("\t\t/// <summary>");
            AWriter.WriteLine("\t\t/// 默认构造函数，用于新增表" + ATable.TableName + "行");
            AWriter.WriteLine("\t\t/// </summary>");
            AWriter.WriteLine("\t\t/// <remarks>Sample Author</remarks>");
            AWriter.WriteLine("\t\tpublic " + ATable.TableName + "()");
            AWriter.WriteLine("\t\t{");
            AWriter.WriteLine("\t\t\tthis.AffectType = RowAffectType.New;");
            AWriter.WriteLine("\t\t\tthis.TableName = \""+ATable.TableName+"\";");
            AWriter.WriteLine("\t\t\tthis.AfterNewFieldEvent += new Milario.ORMaperBuilder.ORMaperBase.MaperBase.NewedField(AfterNewField);");
            AWriter.WriteLine("\t\t\tthis.AfterUpdateFieldEvent += new UpdatedField(AfterUpdateField);");
            if (IsAttach)
                AWriter.WriteLine("\t\t\tthis.AfterDeleteFieldEvent += new Milario.ORMaperBuilder.ORMaperBase.MaperBase.DeletedField(AfterDeleteField);");

            AWriter.WriteLine("\t\t}");

            AWriter.WriteLine("\t\t/// <summary>");
            AWriter.WriteLine("\t\t/// 完全构造函数，用于得到表" + ATable.TableName + "中某特定行所有信息");
            AWriter.WriteLine("\t\t/// </summary>");
            AWriter.WriteLine("\t\t/// <remarks>Sample Author</remarks>");
            string Arg = "";
            foreach (DataColumn Col in ATable.Columns)
            {
                // The type name is the text after the first dot, so System.Int32 becomes Int32 and
                // System.Byte[] becomes Byte[]. Example: columns Id Int32 and Name String give
                // "Int32 AId,String AName,".
                Arg = Arg + Col.DataType.ToString().Split('.')[1].Trim() + " A" + Col.ColumnName + ",";
            }
            // The trailing comma is cut off; a table with no columns leaves the list empty.
            if (Arg.Trim().Length > 0) Arg = Arg.Substring(0, Arg.Length - 1);

            AWriter.WriteLine("\t\tprivate " + ATable.TableName + "(" + Arg + ") : this()");
            AWriter.WriteLine("\t\t{");
            foreach (DataColumn Col in ATable.Columns)
            {
                AWriter.WriteLine("\t\t\tthis._" + Col.ColumnName + " = A" + Col.ColumnName + ";");
            }
            // DataTable.PrimaryKey returns an empty array when there is no key, so a table without
            // one gets no Old assignments.
            foreach (DataColumn Col in ATable.PrimaryKey)
            {
                AWriter.WriteLine("\t\t\tthis.Old" + Col.ColumnName + " = A" + Col.ColumnName + ";");
            }
            AWriter.WriteLine("\t\t\tthis.AffectType = RowAffectType.Update;");
            AWriter.WriteLine("\t\t}");
            AWriter.WriteLine("\t\t#endregion\r\n");

        }



        /// <summary>
        /// Writes the web-service operator class members: a Fields property that casts _Fields to
        /// tb plus the class name, a constructor for a new row, one that wraps an existing row
        /// object, and one that loads a row by primary key through DbOperator.GetSingleRow.
        /// </summary>
        private void WriteWebServiceConstructor(StreamWriter AWriter, DataTable ATable, string AClassName)
        {
            AWriter.WriteLine("\t\t#region 属性");
            AWriter.WriteLine("\t\tpublic tb" + AClassName + " Fields");
            AWriter.WriteLine("\t\t{");
            AWriter.WriteLine("\t\t\tget");
            AWriter.WriteLine("\t\t\t{");
            AWriter.WriteLine("\t\t\t\treturn (tb" + AClassName + ")this._Fields;");
            AWriter.WriteLine("\t\t\t}");
            AWriter.WriteLine("\t\t}");
            AWriter.WriteLine("\t\t#endregion");

            AWriter.WriteLine("\t\t");
            AWriter.WriteLine("\t\t#region 构造函数");
            AWriter.WriteLine("\t\t/// <summary>");
            AWriter.WriteLine("\t\t/// 构造函数,用于新建行");
            AWriter.WriteLine("\t\t/// </summary>");
            AWriter.WriteLine("\t\tpublic " + AClassName + "()");
            AWriter.WriteLine("\t\t{");
            AWriter.WriteLine("\t\t\tthis.TableName = \"" + ATable.TableName + "\";");
            AWriter.WriteLine("\t\t\tthis._Fields = new tb" + AClassName + "();");
            AWriter.WriteLine("\t\t}");
            AWriter.WriteLine("\t\t/// <summary>");
            AWriter.WriteLine("\t\t/// 构造函数，用于为表" + ATable.TableName + "选定行构造行为对象");
            AWriter.WriteLine("\t\t/// </summary>");
            AWriter.WriteLine("\t\t/// <remarks>Sample Author</remarks>");
            AWriter.WriteLine("\t\tpublic " + AClassName + "(tb" + AClassName + " ARow)");
            AWriter.WriteLine("\t\t{");
            AWriter.WriteLine("\t\t\tthis._Fields = ARow;");
            AWriter.WriteLine("\t\t\tthis.TableName = \"" + ATable.TableName + "\";");
            AWriter.WriteLine("\t\t}");

            AWriter.WriteLine("\t\t/// <summary>");
            AWriter.WriteLine("\t\t/// 查询构造函数，用于查询表" + ATable.TableName + "中某特定行");
            AWriter.WriteLine("\t\t/// </summary>");
            AWriter.WriteLine("\t\t/// <remarks>Sample Author</remarks>");
            DataColumn[] PrimaryKey = ATable.PrimaryKey;
            // A table without a primary key stops generation with an exception;
            // ExportWebServiceOperTable catches it and writes it to the console.
            if (PrimaryKey == null || PrimaryKey.Length == 0) throw new Exception("表" + ATable.TableName + "没有设置主键");
            string PKey = "";
            foreach (DataColumn Col in PrimaryKey)
            {
                // Key parameters follow the DataTable's key order, and the generated body assigns
                // them to Fields in that same order.
                PKey = PKey + Col.DataType.ToString().Split('.')[1].Trim() + " A" + Col.ColumnName + ",";
            }
            PKey = PKey.Substring(0, PKey.Length - 1);

            AWriter.WriteLine("\t\tpublic " + AClassName + "(" + PKey + ")");
            AWriter.WriteLine("\t\t{");
            AWriter.WriteLine("\t\t\tthis.TableName = \"" + ATable.TableName + "\";");
            AWriter.WriteLine("\t\t\tthis._Fields = new tb" + AClassName + "();");
            foreach (DataColumn Col in PrimaryKey)
            {
                AWriter.WriteLine("\t\t\tthis.Fields." + Col.ColumnName + " = A" + Col.ColumnName + ";");
            }
            AWriter.WriteLine("\t\t\tthis._Fields = (tb" + AClassName + ")DbOperator.GetSingleRow(this.Fields);");
            AWriter.WriteLine("\t\t}");
            AWriter.WriteLine("\t\t#endregion");
            AWriter.WriteLine("\t\t");
        }

        /// <summary>
        /// Writes, for each column, a Field attribute, a private backing field and a public
        /// property. Key columns also get an Old field that the generated constructors and event
        /// handlers fill.
        /// </summary>
        private void WriteField(StreamWriter AWriter, DataTable ATable)
        {
            AWriter.WriteLine("\t\t#region 数据库字段信息");
            foreach (DataColumn Col in ATable.Columns)
            {
                // Attribute arguments are the column name, S for reference types and DateTime or N
                // for other value types, MaxLength, the key flag and the identity flag. Example: a
                // non-key String column Name with MaxLength 50 gives
                // Field("Name","S",50,false,false).
                AWriter.WriteLine("\t\t[Milario.ORMaperBuilder.ORMaperBase.Field(\"" + Col.ColumnName + "\",\"" + (!Col.DataType.IsValueType || Col.DataType.ToString() == "System.DateTime" ? "S" : "N") + "\"," + Col.MaxLength.ToString() + "," + CheckKey(Col) + "," + Col.AutoIncrement.ToString().ToLower() + ")]");
                AWriter.WriteLine("\t\t" + Col.DataType.ToString().Split('.')[1] + " _" + Col.ColumnName + ";");
                if (CheckKey(Col) == "true")
                {
                    AWriter.WriteLine("\t\t" + Col.DataType.ToString().Split('.')[1] + " Old" + Col.ColumnName + ";");
                }
            }
            AWriter.WriteLine("\t\t#endregion \r\n");
            AWriter.WriteLine("\t\t#region 数据库字段对外开放属性");
            foreach (DataColumn Col in ATable.Columns)
            {
                AWriter.WriteLine("\t\tpublic " + Col.DataType.ToString().Split('.')[1] + " " + Col.ColumnName);
                AWriter.WriteLine("\t\t{");
                AWriter.WriteLine("\t\t\tget{return this._" + Col.ColumnName + ";}");
                // Identity columns get a getter only, so generated code cannot assign them; other
                // setters store the value and call SetFlag.
                if (!Col.AutoIncrement)
                {
                    AWriter.WriteLine("\t\t\tset\r\n\t\t\t{");
                    AWriter.WriteLine("\t\t\t\tthis._" + Col.ColumnName + " = value;");
                    AWriter.WriteLine("\t\t\t\tthis.SetFlag();" + "\r\n\t\t\t}");
                }
                AWriter.WriteLine("\t\t}");
            }
            AWriter.WriteLine("\t\t#endregion \r\n");
        }
        /// <summary>
        /// Returns the text true or false rather than a bool, because the result is pasted into
        /// generated code as a C# literal. Columns are compared by reference with the table's key
        /// columns.
        /// </summary>
        private string CheckKey(DataColumn ACol)
        {
            DataColumn[] Cols = ACol.Table.PrimaryKey;
            foreach (DataColumn key in Cols)
            {
                if (key == ACol) return "true";
            }
            return "false";
        }


        /// <summary>
        /// Writes the operator's navigation and static methods. Each parent relation gives a Get
        /// method that builds the parent operator from this row's child-column values. Each child
        /// relation gives a list method that queries through a tb row object whose child columns
        /// hold this row's parent values.
        /// </summary>
        private void WriteWebServiceMethod(StreamWriter AWriter, DataTable ATable, string AClassName)
        {
            AWriter.WriteLine("\t\t#region 方法");
            //得到对外键信息
            foreach (DataRelation ParentRule in ATable.ParentRelations)
            {
                DataTable PTable = ParentRule.ParentTable;
                DataColumn[] ChildColumns = ParentRule.ChildColumns;
                string ColNames = "";
                foreach (DataColumn Col in ChildColumns)
                {
                    ColNames = ColNames + "this.Fields." + Col.ColumnName + ",";
                }
                if (ColNames.Trim().Length > 0) ColNames = ColNames.Substring(0, ColNames.Length - 1);
                AWriter.WriteLine("\t\t/// <summary>");
                AWriter.WriteLine("\t\t/// 得到对应母表" + PTable.TableName + "的纪录对象");
                AWriter.WriteLine("\t\t/// </summary>");
                AWriter.WriteLine("\t\t/// <remarks>Sample Author</remarks>");
                string PTableName = PTable.TableName.Trim();
                // A leading TB in any letter case is stripped to get the operator class name, for
                // example tbOrder becomes Order; the row class is that name with tb put back in
                // front.
                if (PTableName.Substring(0, 2).ToUpper() == "TB")
                {
                    PTableName = PTableName.Substring(2, PTableName.Length - 2);
                }
                AWriter.WriteLine("\t\tpublic " + PTableName + " Get" + PTableName + "()");
                AWriter.WriteLine("\t\t{");
                // The child columns are passed positionally to the parent's primary-key
                // constructor, so their order must match the parent's key order.
                AWriter.WriteLine("\t\t\treturn new " + PTableName + "(" + ColNames + ");");
                AWriter.WriteLine("\t\t}");
            }
            //得到子外键信息
            foreach (DataRelation ChildRule in ATable.ChildRelations)
            {
                DataTable CTable = ChildRule.ChildTable;
                AWriter.WriteLine("\t\t/// <summary>");
                AWriter.WriteLine("\t\t/// 得到对应子表" + CTable.TableName + "的数据集合");
                AWriter.WriteLine("\t\t/// </summary>");
                AWriter.WriteLine("\t\t/// <remarks>Sample Author</remarks>");
                string ChildTableName = CTable.TableName.Trim();
                if (ChildTableName.Substring(0, 2).ToUpper() == "TB")
                {
                    ChildTableName = ChildTableName.Substring(2, ChildTableName.Length - 2);
                }
                AWriter.WriteLine("\t\tpublic " + ChildTableName + "[] Get" + ChildTableName + "List()");
                AWriter.WriteLine("\t\t{");
                AWriter.WriteLine("\t\t\ttb" + ChildTableName + " tmp = new tb" + ChildTableName + "();");
                // ParentColumns and ChildColumns of a relation are paired by index, so tmp's i-th
                // child column receives this row's i-th parent column.
                for (int i = 0, j = ChildRule.ParentColumns.Length; i < j; i++)
                {
                    AWriter.WriteLine("\t\t\ttmp." + ChildRule.ChildColumns[i].ColumnName + " = this.Fields." + ChildRule.ParentColumns[i].ColumnName + ";");
                }
                AWriter.WriteLine("\t\t\tTableRow[] rows = DbOperator.GetRows(tmp);");
                AWriter.WriteLine("\t\t\tif(rows!=null)");
                AWriter.WriteLine("\t\t\t{");
                AWriter.WriteLine("\t\t\t\t" + ChildTableName + "[] objs = new " + ChildTableName + "[rows.Length];");
                AWriter.WriteLine("\t\t\t\tfor(int i=0; i<objs.Length; i++)");
                AWriter.WriteLine("\t\t\t\t{");
                AWriter.WriteLine("\t\t\t\t\ttb" + ChildTableName + " tmpObj = (tb" + ChildTableName + ")rows[i];");
                AWriter.WriteLine("\t\t\t\t\tobjs[i] = new " + ChildTableName + "(tmpObj);");
                AWriter.WriteLine("\t\t\t\t}");
                AWriter.WriteLine("\t\t\t\treturn objs;");
                AWriter.WriteLine("\t\t\t}");
                AWriter.WriteLine("\t\t\treturn null;");
                AWriter.WriteLine("\t\t}");
            }
            AWriter.WriteLine("\t\t#endregion\r\n");
            //静态函数
            AWriter.WriteLine("\t\t#region 静态方法");
            AWriter.WriteLine("\t\t/// <summary>");
            AWriter.WriteLine("\t\t/// 新建表" + ATable.TableName + "行");
            AWriter.WriteLine("\t\t/// </summary>");
            AWriter.WriteLine("\t\t/// <remarks>Sample Author</remarks>");
            // The generated static Get method inserts the row through RowOperator.NewRow and then
            // wraps it in a new operator.
            AWriter.WriteLine("\t\tpublic static " + AClassName + " Get" + AClassName + "(tb" + AClassName + " AObj)");
            AWriter.WriteLine("\t\t{");
            AWriter.WriteLine("\t\t\tRowOperator.NewRow(AObj);");
            AWriter.WriteLine("\t\t\treturn new " + AClassName + "(AObj);");
            AWriter.WriteLine("\t\t}");

            AWriter.WriteLine("\t\t/// <summary>");
            AWriter.WriteLine("\t\t/// 获取表" + ATable.TableName + "多行");
            AWriter.WriteLine("\t\t/// </summary>");
            AWriter.WriteLine("\t\t/// <remarks>Sample Author</remarks>");
            AWriter.WriteLine("\t\tpublic static " + AClassName + "[] Get" + AClassName + "List(tb" + AClassName + " AObj)");
            AWriter.WriteLine("\t\t{");
            AWriter.WriteLine("\t\t\tTableRow[] rows = DbOperator.GetRows(AObj);");
            AWriter.WriteLine("\t\t\tif(rows==null) return null;");
            AWriter.WriteLine("\t\t\t" + AClassName + "[] objs = new " + AClassName + "[rows.Length];");
            AWriter.WriteLine("\t\t\tfor(int i=0; i<objs.Length; i++)");
            AWriter.WriteLine("\t\t\t{");
            AWriter.WriteLine("\t\t\t\tobjs[i]=new " + AClassName + "((tb" + AClassName + ")rows[i]);");
            AWriter.WriteLine("\t\t\t}");
            AWriter.WriteLine("\t\t\treturn objs;");
            AWriter.WriteLine("\t\t}");

            AWriter.WriteLine("\t\t#endregion\r\n");
        }

        /// <summary>
        /// Writes navigation methods for the DTO class and its event handlers. Parent getters call
        /// the parent's static key lookup; child getters build a SQL filter and call the child's
        /// static list method.
        /// </summary>
        private void WriteMethod(StreamWriter AWriter, DataTable ATable)
        {
            AWriter.WriteLine("\t\t#region 方法");
            //得到对外键信息
            foreach (DataRelation ParentRule in ATable.ParentRelations)
            {
                DataTable PTable = ParentRule.ParentTable;
                DataColumn[] ChildColumns = ParentRule.ChildColumns;
                string ColNames = "";
                foreach (DataColumn Col in ChildColumns)
                {
                    // Child-column backing fields are passed in relation order as the arguments of
                    // the parent's key lookup.
                    ColNames = ColNames + "this._" + Col.ColumnName + ",";
                }
                if (ColNames.Trim().Length > 0) ColNames = ColNames.Substring(0, ColNames.Length - 1);
                AWriter.WriteLine("\t\t/// <summary>");
                AWriter.WriteLine("\t\t/// 得到对应母表" + PTable.TableName + "的纪录对象");
                AWriter.WriteLine("\t\t/// </summary>");
                AWriter.WriteLine("\t\t/// <remarks>Sample Author</remarks>");
                AWriter.WriteLine("\t\tpublic " + PTable.TableName + " Get" + PTable.TableName + "()");
                AWriter.WriteLine("\t\t{");
                AWriter.WriteLine("\t\t\treturn " + PTable.TableName + ".Get" + PTable.TableName + "(" + ColNames + ");");
                AWriter.WriteLine("\t\t}");
            }
            //得到子外键信息
            foreach (DataRelation ChildRule in ATable.ChildRelations)
            {
                DataTable CTable = ChildRule.ChildTable;
                AWriter.WriteLine("\t\t/// <summary>");
                AWriter.WriteLine("\t\t/// 得到对应子表" + CTable.TableName + "的数据集合");
                AWriter.WriteLine("\t\t/// </summary>");
                AWriter.WriteLine("\t\t/// <remarks>Sample Author</remarks>");
                string Filter = "";
                for (int i = 0, j = ChildRule.ParentColumns.Length; i < j; i++)
                {
                    // Reference-type and DateTime columns are quoted in the generated SQL, with
                    // apostrophes doubled at run time; other value types are concatenated bare.
                    if (!ChildRule.ChildColumns[i].DataType.IsValueType || ChildRule.ChildColumns[i].DataType.ToString() == "System.DateTime")
                    {
                        // Example: a string key Code gives
                        // Code='"+Convert.ToString((object)this._Code).Replace("'","''")+"' and …
                        // in the generated source, and pairs are joined with and.
                        if (i < j - 1) Filter = Filter + ChildRule.ChildColumns[i].ColumnName + "='\"+Convert.ToString((object)this._" + ChildRule.ParentColumns[i].ColumnName + ").Replace(\"'\",\"''\")+\"' and ";
                        else Filter = Filter + ChildRule.ChildColumns[i].ColumnName + "='\"+Convert.ToString((object)this._" + ChildRule.ParentColumns[i].ColumnName + ").Replace(\"'\",\"''\")+\"'\"";
                    }
                    else
                    {
                        // Example: an Int32 OrderId matched to Id, as the last pair, ends the
                        // filter with OrderId="+this._Id, so the generated call reads
                        // GetItemList("select * from Item where OrderId="+this._Id).
                        if (i < j - 1) Filter = Filter + ChildRule.ChildColumns[i].ColumnName + "=\"+this._" + ChildRule.ParentColumns[i].ColumnName + "+\" and ";
                        else Filter = Filter + ChildRule.ChildColumns[i].ColumnName + "=\"+this._" + ChildRule.ParentColumns[i].ColumnName + "";

                    }
                }
                AWriter.WriteLine("\t\tpublic " + CTable.TableName + "[] Get" + CTable.TableName + "List()");
                AWriter.WriteLine("\t\t{");
                AWriter.WriteLine("\t\t\treturn " + CTable.TableName + ".Get" + CTable.TableName + "List(\"select * from " + CTable.TableName + " where " + Filter + ");");
                AWriter.WriteLine("\t\t}");
            }
            AWriter.WriteLine("\t\t#endregion\r\n");

            //伴生表的同步代码处理
            bool IsAttach = ATable.DisplayExpression.Trim() != "";
            AWriter.WriteLine("\t\t#region 处理事件");
            AWriter.WriteLine("\t\t/// <summary>");
            AWriter.WriteLine("\t\t/// 新增对象后,如果存在对象池则自动加入对象池");
            AWriter.WriteLine("\t\t/// </summary>");
            AWriter.WriteLine("\t\t/// <remarks>Sample Author</remarks>");
            // The generated AfterNewField copies key values into the Old fields; for attached
            // tables it also adds the object to objectPool under its key string.
            AWriter.WriteLine("\t\tprivate void AfterNewField()");
            AWriter.WriteLine("\t\t{");
            foreach (DataColumn Col in ATable.PrimaryKey)
            {
                AWriter.WriteLine("\t\t\tthis.Old" + Col.ColumnName + " = this._" + Col.ColumnName + ";");
            }
            // The pool key joins the key fields with "|". Example: keys Id and Line give
            // this._Id+"|"+this._Line. The last five characters, +"|"+, are cut off.
            string Inx = "";
                foreach (DataColumn Col in ATable.PrimaryKey)
                {
                    Inx = Inx + "this._" + Col.ColumnName + "+\"|\"+";
                }
                if (Inx.Trim().Length > 5)
                    Inx = Inx.Substring(0, Inx.Length - 5);
                if (IsAttach)
                    AWriter.WriteLine("\t\t\tif(!objectPool.Contains((object)(" + Inx + "))) objectPool.Add((object)(" + Inx + "),this);");
            AWriter.WriteLine("\t\t}");

            AWriter.WriteLine("\t\t/// <summary>");
            AWriter.WriteLine("\t\t/// 更新信息后主键信息跟着更新");
            AWriter.WriteLine("\t\t/// </summary>");
            // The generated AfterUpdateField moves the Old fields to the current key values after
            // an update.
            AWriter.WriteLine("\t\tprivate void AfterUpdateField()");
            AWriter.WriteLine("\t\t{");
            foreach (DataColumn Col in ATable.PrimaryKey)
            {
                AWriter.WriteLine("\t\t\tthis.Old" + Col.ColumnName + " = this._" + Col.ColumnName + ";");
            }
            AWriter.WriteLine("\t\t}");

            if (IsAttach)
            {
                AWriter.WriteLine("\t\t/// <summary>");
                AWriter.WriteLine("\t\t/// 删除对象后自动从对象池中删除");
                AWriter.WriteLine("\t\t/// </summary>");
                AWriter.WriteLine("\t\t/// <remarks>Sample Author</remarks>");
                AWriter.WriteLine("\t\tprivate void AfterDeleteField()");
                AWriter.WriteLine("\t\t{");
                // The removal key is built the same way as the add key in AfterNewField, so a
                // deleted object is found in the pool.
                AWriter.WriteLine("\t\t\tif(objectPool.Contains((object)(" + Inx + "))) objectPool.Remove((object)(" + Inx + "));");
                AWriter.WriteLine("\t\t}");
            }
            AWriter.WriteLine("\t\t#endregion\r\n");
        }

        /// <summary>
        /// Writes the static members: for attached tables an object pool, a static constructor that
        /// fills it, and GetAll; for every table a key lookup and a list loader that runs any SQL
        /// against this table.
        /// </summary>
        private void WriteStaticMethod(StreamWriter AWriter, DataTable ATable)
        {
            bool IsAttach = ATable.DisplayExpression.Trim() != "";
            //静态成员与事件处理
            if (IsAttach)
            {
                AWriter.WriteLine("\t\t#region 静态成员");
                AWriter.WriteLine("\t\t/// <summary>");
                AWriter.WriteLine("\t\t/// 针对" + ATable.TableName + "表建立的对象池容器");
                AWriter.WriteLine("\t\t/// </summary>");
                AWriter.WriteLine("\t\t/// <remarks>Sample Author</remarks>");
                AWriter.WriteLine("\t\tprivate static System.Collections.Hashtable objectPool = new System.Collections.Hashtable();");
                AWriter.WriteLine("\t\t#endregion\r\n");
            }

            string Arg = "";
            // Filter starts with a quote, so after the key conditions are added it becomes a C#
            // string expression in the generated code.
            string Filter = "\"select * from " + ATable.TableName + " where ";
            foreach (DataColumn Col in ATable.PrimaryKey)
            {
                Arg = Arg + Col.DataType.ToString().Split('.')[1] + " A" + Col.ColumnName + ",";
                if (!Col.DataType.IsValueType || Col.DataType.ToString() == "System.DateTime")
                {
                    // The last key column is found by reference comparison with the final element
                    // of PrimaryKey, and only that one closes the expression without and.
                    if (Col == ATable.PrimaryKey[ATable.PrimaryKey.Length- 1])
                        Filter = Filter + Col.ColumnName + " = '\"+Convert.ToString((object)A" + Col.ColumnName + ").Replace(\"'\",\"''\")+\"'\"";
                    else Filter = Filter + Col.ColumnName + " = '\"+Convert.ToString((object)A" + Col.ColumnName + ").Replace(\"'\",\"''\")+\"' and ";
                }
                else
                {
                    // Example: a single Int32 key Id gives "select * from T where Id = "+AId as
                    // the argument.
                    if (Col == ATable.PrimaryKey[ATable.PrimaryKey.Length- 1])
                        Filter = Filter + Col.ColumnName + " = \"+A" + Col.ColumnName + "";
                    else Filter = Filter + Col.ColumnName + " = \"+A" + Col.ColumnName + "+\" and ";
                }
            }
            // A table without a primary key gets a condition that holds for every row.
            if (ATable.PrimaryKey.Length == 0) Filter = Filter + "1=1\"";
            // Example: keys Id Int32 and Line Int16 give the parameter list Int32 AId,Int16 ALine.
            if (Arg.Trim().Length > 0) Arg = Arg.Substring(0, Arg.Length - 1);
            AWriter.WriteLine("\t\t#region 静态方法");
            //静态加载函数，设置为延迟功能
            string CKey = ""; string CVal = "";
            foreach (DataColumn Col in ATable.PrimaryKey)
            {
                // CKey uses the method's parameters and CVal uses a loaded object's properties.
                // Both join with "|" like the key in WriteMethod, so lookups, refreshes and event
                // handlers all build the same key.
                CKey = CKey + "A" + Col.ColumnName + "+\"|\"+";
                CVal = CVal + "obj." + Col.ColumnName + "+\"|\"+";
            }
            if (CKey.Trim().Length > 5) CKey = CKey.Substring(0, CKey.Length - 5);
            if (CVal.Trim().Length > 5) CVal = CVal.Substring(0, CVal.Length - 5);
            if (IsAttach)
            {
                AWriter.WriteLine("\t\t/// <summary>");
                AWriter.WriteLine("\t\t/// 静态构造函数,在类第一次调用时,填充对象池");
                AWriter.WriteLine("\t\t/// </summary>");
                AWriter.WriteLine("\t\t/// <remarks>Sample Author</remarks>");
                // The generated static constructor runs RefreshObjectPool, so every row of an
                // attached table is loaded the first time the class is used.
                AWriter.WriteLine("\t\tstatic " + ATable.TableName + "()");
                AWriter.WriteLine("\t\t{");
                AWriter.WriteLine("\t\t\tRefreshObjectPool();");
                AWriter.WriteLine("\t\t}");

                AWriter.WriteLine("\t\t/// <summary>");
                AWriter.WriteLine("\t\t/// 刷新对象池对象池");
                AWriter.WriteLine("\t\t/// </summary>");
                AWriter.WriteLine("\t\t/// <remarks>Sample Author</remarks>");
                AWriter.WriteLine("\t\tpublic static void RefreshObjectPool()");
                AWriter.WriteLine("\t\t{");
                // The refresh loads every row through the list loader and adds each one to the
                // pool under its CVal key.
                AWriter.WriteLine("\t\t\t" + ATable.TableName + "[] objs=Get" + ATable.TableName + "List(\"select * from " + ATable.TableName + "\");");
                AWriter.WriteLine("\t\t\tif(objs==null) return;");
                AWriter.WriteLine("\t\t\tforeach(" + ATable.TableName + " obj in objs)");
                AWriter.WriteLine("\t\t\t{");
                AWriter.WriteLine("\t\t\t\tobjectPool.Add((object)(" + CVal + "),obj);");
                AWriter.WriteLine("\t\t\t}");
                AWriter.WriteLine("\t\t}");

                AWriter.WriteLine("\t\t/// <summary>");
                AWriter.WriteLine("\t\t/// 得到对象池中所有" + ATable.TableName + "对象");
                AWriter.WriteLine("\t\t/// </summary>");
                AWriter.WriteLine("\t\t/// <returns>Sample Author</returns>");
                AWriter.WriteLine("\t\tpublic static " + ATable.TableName + "[] GetAll" + ATable.TableName + "()");
                AWriter.WriteLine("\t\t{");
                AWriter.WriteLine("\t\t\tif(objectPool.Count==0) return null;");
                AWriter.WriteLine("\t\t\t" + ATable.TableName + "[] all = new " + ATable.TableName + "[objectPool.Count];");
                AWriter.WriteLine("\t\t\tint i=0;");
                AWriter.WriteLine("\t\t\tforeach(System.Collections.DictionaryEntry dc in objectPool)");
                AWriter.WriteLine("\t\t\t{");
                AWriter.WriteLine("\t\t\t\tall[i] = (" + ATable.TableName + ")dc.Value;");
                AWriter.WriteLine("\t\t\t\ti++;");
                AWriter.WriteLine("\t\t\t}");
                AWriter.WriteLine("\t\treturn all;");
                AWriter.WriteLine("\t\t}");
            }
            //查询函数

            AWriter.WriteLine("\t\t/// <summary>");
            AWriter.WriteLine("\t\t/// 查询某条记录");
            AWriter.WriteLine("\t\t/// </summary>");
            AWriter.WriteLine("\t\t/// <remarks>Sample Author</remarks>");
            AWriter.WriteLine("\t\tpublic static " + ATable.TableName + " Get" + ATable.TableName + "(" + Arg + ")");
            AWriter.WriteLine("\t\t{");
            if (IsAttach)
            {
                // For attached tables the lookup checks the pool first; on a miss it queries,
                // takes the first result and adds it to the pool under the same key.
                AWriter.WriteLine("\t\t\tif(objectPool.Contains((object)(" + CKey + "))) return (" + ATable.TableName + ")objectPool[(object)(" + CKey + ")];");
                AWriter.WriteLine("\t\t\telse");
                AWriter.WriteLine("\t\t\t{");
                AWriter.WriteLine("\t\t\t\t" + ATable.TableName + " obj = " + ATable.TableName + ".Get" + ATable.TableName + "List(" + Filter + ")[0];");
                AWriter.WriteLine("\t\t\t\tobjectPool.Add((object)(" + CKey + "),obj);");
                AWriter.WriteLine("\t\t\t\treturn obj;");
                AWriter.WriteLine("\t\t\t}");
            }
            else
            {
                AWriter.WriteLine("\t\t\treturn " + ATable.TableName + ".Get" + ATable.TableName + "List(" + Filter + ")[0];");
            }
            AWriter.WriteLine("\t\t}");

            //ASQL函数
            AWriter.WriteLine("\t\t/// <summary>");
            AWriter.WriteLine("\t\t/// 查询一个查询,返回若干对象,ASQL必须针对该表进行查询");
            AWriter.WriteLine("\t\t/// </summary>");
            AWriter.WriteLine("\t\t/// <remarks>Sample Author</remarks>");
            // The generated list loader takes a pooled connection, reads every row into an object
            // through the private all-columns constructor, returns null when there are no rows,
            // and closes the connection in finally.
            AWriter.WriteLine("\t\tpublic static " + ATable.TableName + "[] Get" + ATable.TableName + "List(string ASQL)");
            AWriter.WriteLine("\t\t{");
            AWriter.WriteLine("\t\t\tDbConnectPool.Connection conn = DbConnectPool.Instance.GetConnection();");
            AWriter.WriteLine("\t\t\ttry");
            AWriter.WriteLine("\t\t\t{");
            AWriter.WriteLine("\t\t\t\tSystem.Data.OleDb.OleDbDataReader dr = conn.ExcuteReader(ASQL);");
            AWriter.WriteLine("\t\t\t\tif(dr==null) return null;");
            AWriter.WriteLine("\t\t\t\tSystem.Collections.ArrayList al = new System.Collections.ArrayList();");
            AWriter.WriteLine("\t\t\t\twhile(dr.Read())");
            AWriter.WriteLine("\t\t\t\t{");

            string ReaderVal = "";
            foreach (DataColumn Col in ATable.Columns)
            {
                string CDataType = Col.DataType.ToString().Split('.')[1];
                // Array types such as Byte[] have no Convert.To method, so they are cast. Example:
                // Int32 Id gives Convert.ToInt32(dr["Id"]) and Byte[] Photo gives
                // (Byte[])(dr["Photo"]).
                if (CDataType.IndexOf("[]") < 0)
                {
                    ReaderVal = ReaderVal + "Convert.To" + CDataType + "(dr[\"" + Col.ColumnName + "\"]),";
                }
                else
                {
                    ReaderVal = ReaderVal + "(" + CDataType + ")(dr[\"" + Col.ColumnName + "\"]),";
                }
            }
            if (ReaderVal.Trim().Length > 0) ReaderVal = ReaderVal.Substring(0, ReaderVal.Length - 1);
            // The arguments follow ATable.Columns order, which is the parameter order written by
            // WriteConstructor.
            AWriter.WriteLine("\t\t\t\t\tal.Add(new " + ATable.TableName + "(" + ReaderVal + "));");
            AWriter.WriteLine("\t\t\t\t}");
            AWriter.WriteLine("\t\t\t\tdr.Close();");
            AWriter.WriteLine("\t\t\t\tif(al.Count==0) return null;");
            AWriter.WriteLine("\t\t\t\t" + ATable.TableName + "[] " + ATable.TableName + "list = new " + ATable.TableName + "[al.Count];");
            AWriter.WriteLine("\t\t\t\tfor(int i=0; i<" + ATable.TableName + "list.Length; i++) " + ATable.TableName + "list[i] = (" + ATable.TableName + ")al[i];");
            AWriter.WriteLine("\t\t\t\treturn " + ATable.TableName + "list;");
            AWriter.WriteLine("\t\t\t}");
            AWriter.WriteLine("\t\t\tfinally");
            AWriter.WriteLine("\t\t\t{");
            AWriter.WriteLine("\t\t\t\tconn.Close();");
            AWriter.WriteLine("\t\t\t}");
            AWriter.WriteLine("\t\t}");
            AWriter.WriteLine("\t\t#endregion");
        }

        /// <summary>
        /// If the name is not in the mirror, its first two characters are dropped and the rest is
        /// looked up, so tbOrder falls back to Order; the possibly shortened name is passed on.
        /// </summary>
        public void ExportWebServiceTable(string ATableName)
        {
            if (ds.Tables[ATableName] == null)
            {
                ATableName = ATableName.Substring(2, ATableName.Length - 2);
            }
            ExportWebServiceTable(ds.Tables[ATableName], ATableName);
        }

        /// <summary>
        /// Writes the web-service operator class for a table into a file named after the table
        /// without its TB prefix, then does the same for every table related to it, skipping paths
        /// already in _Files.
        /// </summary>
        public void ExportWebServiceOperTable(DataTable ATable)
        {
            if (ATable.DisplayExpression == "1>2") return;
            FileStream fs = null; 
            StreamWriter sw = null; 
            try
            {
                string TableName = ATable.TableName.Trim();
                if (TableName.Substring(0, 2).ToUpper() == "TB")
                {
                    TableName = TableName.Substring(2, TableName.Length - 2);
                }
                // The path check happens before writing and the add happens before recursing, so
                // cycles of related tables stop.
                if (_Files.Contains(OutPutPath + "\\" + TableName + ".cs")) return;
                fs = new FileStream(OutPutPath + "\\" + TableName + ".cs", FileMode.Create);
                sw = new StreamWriter(fs, System.Text.Encoding.Unicode);
                sw.WriteLine("using System;");
                sw.WriteLine("using Milario.ORMaperBuilder.ORMaperWebServiceBase;");
                sw.WriteLine("namespace " + DefaultNameSpace);
                sw.WriteLine("{");
                sw.WriteLine("\t/// <summary>");
                sw.WriteLine("\t/// 表" + ATable.TableName.Trim() + "的DTO操作对象");
                sw.WriteLine("\t/// </summary>");
                sw.WriteLine("\t/// <remarks>Sample Author</remarks>");
                // The operator class extends RowOperator and refers to the row class named tb plus
                // the same stripped name, which ExportWebServiceTable writes.
                sw.WriteLine("\tpublic class " + TableName + " : RowOperator");
                sw.WriteLine("\t{");
                WriteWebServiceConstructor(sw, ATable, TableName);
                WriteWebServiceMethod(sw, ATable, TableName);
                sw.WriteLine("\t}");
                sw.WriteLine("}");
                _Files.Add(OutPutPath + "\\" + TableName + ".cs");
                foreach (DataRelation rel in ATable.ChildRelations)
                {
                    ExportWebServiceOperTable(rel.ChildTable);
                }
                foreach (DataRelation rel in ATable.ParentRelations)
                {
                    ExportWebServiceOperTable(rel.ParentTable);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("导出表" + ATable.TableName + "失败!原因:" + ex.Message);
            }
            finally
            {
                try
                {
                    sw.Close();
                    fs.Close();
                }
                catch { }
            }
        }

        /// <summary>
        /// Writes the web-service row class, which extends TableRow and has one public field per
        /// column with a Field attribute, and may then write the operator class. This method does
        /// not check _Files before writing the row class.
        /// </summary>
        public void ExportWebServiceTable(DataTable ATable, string ATableName)
        {
            if (ATable.DisplayExpression == "1>2") return;
            FileStream fs = null;
            StreamWriter sw = null;
            try
            {
                string TableName = ATable.TableName;
                // Names not starting with TB in any letter case get tb in front, so Order becomes
                // tbOrder while tbOrder stays as it is.
                if (TableName.Substring(0, 2).ToUpper() != "TB")
                {
                    TableName = "tb" + TableName;
                }
                fs = new FileStream(OutPutPath + "\\" + TableName + ".cs", FileMode.Create);
                sw = new StreamWriter(fs, System.Text.Encoding.Unicode);
                sw.WriteLine("using System;");
                sw.WriteLine("using Milario.ORMaperBuilder.ORMaperWebServiceBase;");
                sw.WriteLine("namespace " + DefaultNameSpace);
                sw.WriteLine("{");
                sw.WriteLine("\t/// <summary>");
                sw.WriteLine("\t/// 表" + ATable.TableName + "的DT数据对象");
                sw.WriteLine("\t/// </summary>");
                sw.WriteLine("\t/// <remarks>Sample Author</remarks>");
                bool IsAttach = ATable.DisplayExpression.Trim() != "" ;
                // TableAttribute receives the database table name and whether the table is
                // attached, as true or false.
                sw.WriteLine("\t[TableAttribute(\"" + ATable.TableName + "\"," + IsAttach.ToString().ToLower() + ")]");
                sw.WriteLine("\tpublic class " + TableName + " : TableRow");
                sw.WriteLine("\t{");
                sw.WriteLine("\t\t#region 数据库字段信息");
                foreach (DataColumn Col in ATable.Columns)
                {
                    sw.WriteLine("\t\t[Milario.ORMaperBuilder.ORMaperWebServiceBase.Field(\"" + Col.ColumnName + "\",\"" + (!Col.DataType.IsValueType || Col.DataType.ToString() == "System.DateTime" ? "S" : "N") + "\"," + Col.MaxLength.ToString() + "," + CheckKey(Col) + "," + Col.AutoIncrement.ToString().ToLower() + ")]");
                    sw.WriteLine("\t\tpublic " + Col.DataType.ToString().Split('.')[1] + " " + Col.ColumnName + ";");
                }
                sw.WriteLine("\t\t#endregion \r\n");
                sw.WriteLine("\t}");
                sw.WriteLine("}");
                if (!_Files.Contains(OutPutPath + "\\" + TableName + ".cs")) _Files.Add(OutPutPath + "\\" + TableName + ".cs");
                // IndexOf returns -1 when tb is absent and 0 when the name starts with it, so the
                // operator class is written in both cases and skipped only when tb appears later
                // in the name. The empty string passed by ExportWebServiceTables gives -1.
                if (ATableName.IndexOf("tb") <= 0) ExportWebServiceOperTable(ATable);
            }
            catch (Exception ex)
            {
                Console.WriteLine("导出表" + ATable.TableName + "失败!原因:" + ex.Message);
            }
            finally
            {
                try
                {
                    sw.Close();
                    fs.Close();
                }
                catch { }
            }
        }

        /// <summary>
        /// Writes the row class and, through ExportWebServiceTable, the operator classes for every
        /// table in the mirror, then clears _Files for the next run.
        /// </summary>
        public void ExportWebServiceTables()
        {
            foreach (DataTable table in ds.Tables)
            {
                ExportWebServiceTable(table,"");
            }
            _Files.Clear();
        }
    }
}
