// Stand-in for System.Data.OleDb with SQL Server behind it: Mono's own OleDb classes throw
// NotImplementedException, so these hand on to MySqlConnector against MariaDB in its MSSQL mode.
// Only the members that the project calls are here. Compiled from source into each assembly, so
// that these types win over the ones System.Data.dll declares (warning CS0436).
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using MySqlConnector;

namespace System.Data.OleDb
{
    public enum OleDbType
    {
        VarBinary = 204
    }

    public class OleDbException : Exception
    {
        public OleDbException(string AMessage, Exception AInner) : base(AMessage, AInner)
        {
        }
    }

    public class OleDbConnection : IDisposable
    {
        internal MySqlConnection Inner = new MySqlConnection();
        private string _ConnectionString = string.Empty;

        public OleDbConnection()
        {
        }

        public OleDbConnection(string AConnString)
        {
            ConnectionString = AConnString;
        }

        /// <summary>
        /// The OLE DB form, e.g. "Provider=SQLOLEDB.1;Initial Catalog=ORMaper;Data Source=localhost;
        /// User ID=orm;Password=orm": Provider is dropped and MySqlConnector reads the rest.
        /// </summary>
        public string ConnectionString
        {
            get { return _ConnectionString; }
            set
            {
                DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
                builder.ConnectionString = value;
                builder.Remove("Provider");
                Inner.ConnectionString = builder.ConnectionString;
                _ConnectionString = value;
            }
        }

        public ConnectionState State
        {
            get { return Inner.State; }
        }

        /// <summary>
        /// MSSQL mode makes MariaDB take "quoted" and [bracketed] names; strict mode stays on.
        /// </summary>
        public void Open()
        {
            try
            {
                Inner.Open();
                using (MySqlCommand cmd = new MySqlCommand("SET SESSION sql_mode = CONCAT(@@sql_mode, ',MSSQL')", Inner))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            catch (MySqlException e)
            {
                throw new OleDbException(e.Message, e);
            }
        }

        public void Close()
        {
            Inner.Close();
        }

        public OleDbTransaction BeginTransaction()
        {
            return new OleDbTransaction(Inner.BeginTransaction());
        }

        public void Dispose()
        {
            Inner.Dispose();
        }
    }

    public class OleDbTransaction
    {
        internal MySqlTransaction Inner;

        internal OleDbTransaction(MySqlTransaction ATrans)
        {
            Inner = ATrans;
        }

        public void Commit()
        {
            Inner.Commit();
        }

        public void Rollback()
        {
            Inner.Rollback();
        }
    }

    public class OleDbParameter
    {
        public object Value;

        /// <summary>
        /// Name and type are dropped here, unlike the library's OleDbParameter, which keeps them;
        /// only Value is passed on, by position.
        /// </summary>
        public OleDbParameter(string AName, OleDbType AType)
        {
        }
    }

    /// <summary>
    /// OLE DB binds parameters by position, one for each ? in the command text.
    /// </summary>
    public class OleDbParameterCollection
    {
        internal ArrayList Items = new ArrayList();

        public OleDbParameter Add(OleDbParameter AParam)
        {
            Items.Add(AParam);
            return AParam;
        }

        /// <summary>
        /// The type is not inferred from the value as the library does; the VarBinary given here is
        /// ignored along with the name.
        /// </summary>
        public OleDbParameter AddWithValue(string AName, object AValue)
        {
            OleDbParameter param = new OleDbParameter(AName, OleDbType.VarBinary);
            param.Value = AValue;
            return Add(param);
        }
    }

    public class OleDbCommand : IDisposable
    {
        public string CommandText;
        private OleDbConnection _Connection;
        private OleDbTransaction _Transaction;
        private OleDbParameterCollection _Parameters = new OleDbParameterCollection();

        public OleDbCommand(string ASql, OleDbConnection AConn) : this(ASql, AConn, null)
        {
        }

        public OleDbCommand(string ASql, OleDbConnection AConn, OleDbTransaction ATrans)
        {
            CommandText = ASql;
            _Connection = AConn;
            _Transaction = ATrans;
        }

        public OleDbParameterCollection Parameters
        {
            get { return _Parameters; }
        }

        internal MySqlCommand ToMySql()
        {
            // Unlike the library's OleDbCommand, the text is rewritten by SqlServerSyntax before
            // it runs, and DateColumns may run an extra query on the same connection.
            MySqlCommand cmd = new MySqlCommand(SqlServerSyntax.Translate(CommandText, DateColumns), _Connection.Inner, _Transaction == null ? null : _Transaction.Inner);
            foreach (OleDbParameter param in _Parameters.Items)
            {
                MySqlParameter inner = new MySqlParameter();
                inner.Value = param.Value;
                cmd.Parameters.Add(inner);
            }
            return cmd;
        }

        private ICollection<string> DateColumns(string ATable)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (MySqlCommand cmd = new MySqlCommand("SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @table AND DATA_TYPE IN ('date', 'datetime')", _Connection.Inner, _Transaction == null ? null : _Transaction.Inner))
            {
                cmd.Parameters.AddWithValue("@table", ATable);
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        names.Add(reader.GetString(0));
                }
            }
            return names;
        }

        private T Run<T>(Func<MySqlCommand, T> AWork)
        {
            try
            {
                using (MySqlCommand cmd = ToMySql())
                {
                    return AWork(cmd);
                }
            }
            catch (MySqlException e)
            {
                throw new OleDbException(e.Message, e);
            }
        }

        public int ExecuteNonQuery()
        {
            return Run(cmd => cmd.ExecuteNonQuery());
        }

        public object ExecuteScalar()
        {
            return Run(cmd => cmd.ExecuteScalar());
        }

        public OleDbDataReader ExecuteReader()
        {
            try
            {
                return new OleDbDataReader(ToMySql().ExecuteReader());
            }
            catch (MySqlException e)
            {
                throw new OleDbException(e.Message, e);
            }
        }

        /// <summary>
        /// Does nothing, unlike the library's OleDbCommand, which releases its resources; the
        /// MySqlCommand made for each call is disposed in Run.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class OleDbDataReader : IDisposable
    {
        private MySqlDataReader Inner;

        internal OleDbDataReader(MySqlDataReader AReader)
        {
            Inner = AReader;
        }

        public bool Read()
        {
            try
            {
                return Inner.Read();
            }
            catch (MySqlException e)
            {
                throw new OleDbException(e.Message, e);
            }
        }

        public object this[int AIndex]
        {
            get { return Inner[AIndex]; }
        }

        public object this[string AName]
        {
            get { return Inner[AName]; }
        }

        public int FieldCount
        {
            get { return Inner.FieldCount; }
        }

        public string GetName(int AIndex)
        {
            return Inner.GetName(AIndex);
        }

        public string GetString(int AIndex)
        {
            return Inner.GetString(AIndex);
        }

        public bool IsClosed
        {
            get { return Inner.IsClosed; }
        }

        public void Close()
        {
            Inner.Close();
        }

        public void Dispose()
        {
            Inner.Dispose();
        }
    }

    public class OleDbDataAdapter : IDisposable
    {
        private OleDbCommand _Command;

        public OleDbDataAdapter(OleDbCommand ACommand)
        {
            _Command = ACommand;
        }

        public int Fill(DataSet ADataSet, string ATable)
        {
            try
            {
                using (MySqlDataAdapter adp = new MySqlDataAdapter(_Command.ToMySql()))
                {
                    return adp.Fill(ADataSet, ATable);
                }
            }
            catch (MySqlException e)
            {
                throw new OleDbException(e.Message, e);
            }
        }

        /// <summary>
        /// Empty here, while the library's adapter releases its resources.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
