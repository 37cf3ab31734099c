/*
 * Maps database rows to objects through reflection on top of the connection pool. Row classes
 * derive from TableRow, carry a TableAttribute with a table name and caching flag, and mark public
 * fields with FieldAttribute. Each static DbOperator method takes a pooled connection, runs one
 * Selector, Updator, Creator or Deletor call, and closes the connection in finally. A DbOperator
 * instance instead keeps one connection until Dispose, so its calls can share a transaction.
 * Selector fills objects by matching column names to fields and writes primary-key pairs into
 * Keys; RowOperator.Update then chooses insert or update from Keys.
 */
using System;
using System.Collections;
using System.Data.OleDb ;
using System.Globalization;
using System.Reflection;

namespace Milario.ORMaperBuilder.ORMaperWebServiceBase
{   
	public class Configuration 
	{
		internal static  string NameSpace = "Milario.ORMaper";
		
		public Configuration()
		{
			
		}

		public static void SetBaseNameSpace(string ANameSpace)
		{
			NameSpace = ANameSpace;
		}

		/// <summary>
		/// Connections already in the pool keep the string they were opened with.
		/// </summary>
		public static void SetDbConnString(string ADbConn)
		{
			DbConnectPool.ConnectString = ADbConn ;
		}


	}

	public class OperatorBase 
	{
		/// <summary>
		/// Not owned here: OperatorBase never closes it; whoever took it from the pool does.
		/// </summary>
		protected DbConnectPool.Connection MyConn ;
		internal OperatorBase(DbConnectPool.Connection AConn)
		{
			MyConn = AConn ;
		}
		

	}

	public class Selector :OperatorBase
	{
		
		public Selector(DbConnectPool.Connection AConn) : base(AConn)
		{
			
		}

		/// <summary>
		/// Returns null when the reader is null or yields no rows; otherwise it builds one object
		/// per row and fills its primary-key string.
		/// </summary>
		public TableRow[] GetTableRows(Type ATableType , string  ASQL)
		{
			OleDbDataReader  reader = MyConn.ExcuteReader(ASQL);
						
			if(reader == null)
				return null;
			
			ArrayList  rows = new ArrayList();
								
			object obj;
			try
			{
				while(reader.Read())
				{
					// Creates the object by full type name from the type's own assembly, which
					// needs a public parameterless constructor.
					obj = ATableType.Assembly.CreateInstance(ATableType.ToString());
					
					for(int i=0;i<reader.FieldCount;i++)
					{
						
						if(!(reader[i] is DBNull))
						{
							try
							{
						  		
								// The field is matched by column name, ignoring case and
								// visibility. A column with no such field makes GetField return
								// null, and that exception, like a SetValue type mismatch, is
								// swallowed, leaving the field at its default.
								ATableType.GetField(reader.GetName(i) , System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance |System.Reflection.BindingFlags.IgnoreCase |  System.Reflection.BindingFlags.GetField |System.Reflection.BindingFlags.SetField | System.Reflection.BindingFlags.GetProperty  |System.Reflection.BindingFlags.SetProperty).SetValue(obj,reader[i]);
							}
							catch
							{} 
						}
					}
					rows.Add(obj);
				}

			}
			finally
			{
				// Closing the reader here, even on failure, clears the reader hold on the
				// connection's IsUsed.
				reader.Close();
			}
						
			if(rows.Count == 0)
				return null;
                        
			TableRow [] newRows = new TableRow[rows.Count];
			for(int k=0 ;k < newRows.Length ;k++)
			{
				// Throws InvalidCastException if ATableType does not derive from TableRow.
				newRows[k] = (TableRow) rows[k] ;
					
			}
			// Example: key Id of type N with value 5 and key Code with value O'Neil give
			// Id｜5＃Code｜'O''Neil', in the order GetFields returns. Names come from
			// FieldAttribute.FieldName and the trailing separator is cut off.
			foreach(TableRow row in newRows)
			{
				string keys = string.Empty;
				FieldInfo[] RowFields = row.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
				foreach(FieldInfo RowField in RowFields)
				{
					if(RowField.Name.Trim().ToUpper() !="KEYS")
					{
						FieldAttribute[] Attributes = (FieldAttribute[])RowField.GetCustomAttributes(Type.GetType("Milario.ORMaperBuilder.ORMaperWebServiceBase.FieldAttribute") , false);
						if(Attributes!=null && Attributes.Length >0 && Attributes[0].IsPK )
						{
							
							string whereKey = string.Empty;

							if(Attributes[0].FieldType == "N")
							{
								whereKey = DbOperator.GetFieldsValue (RowField , row ).ToString() ;
							}
							else
							{
								whereKey = "'" + DbOperator.GetFieldsValue (RowField , row ).ToString().Replace("'", "''") + "'" ;
							}
					
							keys = keys + Attributes[0].FieldName + "｜" + whereKey+ "＃";
						}
					}
				}

				// With no primary key field, keys stays empty.
				row.Keys = keys.Length > 0 ? keys.Substring(0,keys.Length-1) : keys;
				
			}
			return  newRows;
		}

		/// <summary>
		/// Returns the raw reader; the caller must close it to free the connection.
		/// </summary>
		public OleDbDataReader GetTableRows(string  ASQL)
        {
			return MyConn.ExcuteReader(ASQL);
		}
	}



	/// <summary>
	/// Wraps one TableRow. Update inserts when Keys is blank, which marks a row not loaded from the
	/// database, and updates otherwise.
	/// </summary>
	public class RowOperator:IDisposable
	{
		protected TableRow _Fields ;
		protected string TableName = string.Empty ;
		/// <summary>
		/// Static, so handlers are shared by every RowOperator. They are raised only by the
		/// overloads that use their own connection.
		/// </summary>
		protected static event NewedField AfterNewFieldEvent ;
		protected static event UpdatedField AfterUpdateFieldEvent ;
		protected static event DeletedField AfterDeleteFieldEvent ;

		protected delegate void NewedField(TableRow ARow);
		protected delegate void UpdatedField(TableRow ARow);
		protected delegate void DeletedField(TableRow ARow);
		
		protected RowOperator()
		{
			_Fields = null;
		}

		protected RowOperator(TableRow ARow)
		{
			_Fields = ARow ;
		}

		public string GetTableName()
		{
			return TableName;
		}
		
		public void Update()
		{
			if(_Fields.Keys.Trim()=="")
			{
			  	// After an insert the wrapped row is replaced by the row CreateRow returns.
			  	_Fields = DbOperator.CreateRow(_Fields);
				if(AfterNewFieldEvent !=null)
				{
					AfterNewFieldEvent (_Fields);
				}

			}
			else
			{
				DbOperator.Update(_Fields);
				if(AfterUpdateFieldEvent !=null)
				{
					AfterUpdateFieldEvent (_Fields);
				}
			}
		}

		/// <summary>
		/// Runs on the caller's connection and inside any transaction it opened; no event is
		/// raised.
		/// </summary>
		public void Update(DbOperator AOperator)
		{
			AOperator.Updator.Update(_Fields);
		}


		public void Delete()
		{
			DbOperator.Delete(_Fields);
			if(AfterDeleteFieldEvent !=null)
			{
				AfterDeleteFieldEvent(_Fields);
			}
		}

		public void Delete(DbOperator AOperator)
		{
			AOperator.Deletor.Delete(_Fields);
		}

		/// <summary>
		/// The insert runs in its own committed transaction before the event fires.
		/// </summary>
		protected static RowOperator NewRow(TableRow ARow)
		{
			
			ARow = DbOperator.CreateRow(ARow);
			
			if(RowOperator.AfterNewFieldEvent != null)
			{
				RowOperator.AfterNewFieldEvent (ARow);
			}
			return new RowOperator(ARow);
		}


		protected static RowOperator[] GetRows(TableRow ARow)
		{
			TableRow[] Rows = DbOperator.GetRows(ARow);
			if(Rows == null)
				return null;

			RowOperator[] ARows = new RowOperator[Rows.Length];
			for(int i=0 ;i<ARows.Length ; i++)
			{
				 ARows[i] = new RowOperator(Rows[i]);
			}
			return ARows;
		}
		/// <summary>
		/// Holds no connection, so there is nothing to release.
		/// </summary>
		public void Dispose()
		{
			
		}

	}



	/// <summary>
	/// Holds one pooled connection shared by its four operator objects, so their calls can run in
	/// one transaction; Dispose returns it to the pool.
	/// </summary>
	public class DbOperator :IDisposable
	{
		
		private DbConnectPool.Connection MyConn;
		private Selector _Selector;
		private Updator _Updator;
		private Deletor _Deletor;
		private Creator _Creator;
		/// <summary>
		/// Cache of TableRow arrays keyed by table name, wrapped with Hashtable.Synchronized for
		/// use across threads. Callers get the cached array itself, so changes they make to it or
		/// its rows show in later reads.
		/// </summary>
		internal static Hashtable ObjPools = Hashtable.Synchronized(new Hashtable());

		public DbOperator()
		{
			MyConn = DbConnectPool.Instance.GetConnection() ;
			_Selector = new Selector(MyConn) ;
			_Updator = new Updator(MyConn) ;
			_Deletor = new Deletor(MyConn) ;
			_Creator = new Creator(MyConn);
		}

		public Creator Creator
		{
			get
			{
				return _Creator;
			}
		}
        
		public Updator Updator
		{
			get
			{
				return _Updator ;
			}
		}

		public Selector Selector
		{
			get
			{
				return _Selector ;
			}
		}

		public Deletor Deletor
		{
			get
			{
				return _Deletor ;
			}
		}


		/// <summary>
		/// 开始事务
		/// </summary>
		public void BeginTrans()
		{
			MyConn.BeginTrans();
		}


		/// <summary>
		/// 提交事务
		/// </summary>
		public void Commit()
		{
			MyConn.Commit() ;
		}


		/// <summary>
		/// 回滚事务
		/// </summary>
		public void RollBack()
		{
			MyConn.RollBack();
		}

		/// <summary>
		/// Close rolls back any uncommitted transaction, so Commit must come before Dispose.
		/// </summary>
		public void Dispose()
		{
			MyConn.Close();
			MyConn = null;
		}



		internal static void ClearObjPool(Type ATableType)
		{
			// Every TableAttribute lookup indexes element 0, so a type without the attribute
			// throws IndexOutOfRangeException.
			TableAttribute[] Tables = (TableAttribute[])ATableType.GetCustomAttributes(Type.GetType("Milario.ORMaperBuilder.ORMaperWebServiceBase.TableAttribute") , false);
			
			if(ObjPools.Contains(Tables[0].TableName))
			{
				ObjPools.Remove(Tables[0].TableName);
			}
			
			
			
		}


		public static TableRow[] GetTableRows(Type ATableType , string  ASQL)
		{
			// Selector closes its reader before returning, and finally then hands the connection
			// back.
			DbConnectPool.Connection MyConn = DbConnectPool.Instance.GetConnection();
			try
			{
				Selector Selector = new Selector(MyConn);
				return Selector.GetTableRows(ATableType , ASQL);
			}
			finally
			{
				MyConn.Close();
			}
		}


		/// <summary>
		/// Refresh drops the cached entry first. Types without ObjectPool always query. A pooled
		/// type caches even a null result, and since Contains is true for that key, later calls
		/// return null without querying until a refresh.
		/// </summary>
		public static TableRow[] GetAllRows(Type ATableType , bool AIsRefresh)
		{
			TableAttribute[] Tables = (TableAttribute[])ATableType.GetCustomAttributes(Type.GetType("Milario.ORMaperBuilder.ORMaperWebServiceBase.TableAttribute") , false);
			
			if(AIsRefresh && ObjPools.Contains(Tables[0].TableName) )
			{
				ObjPools.Remove(Tables[0].TableName);
			}
			
			if(!Tables[0].ObjectPool || !ObjPools.Contains(Tables[0].TableName))
			{
				string sql = "select * from " + Tables[0].TableName;
			
				TableRow[] Rows = GetTableRows(ATableType , sql);		

				if(Tables[0].ObjectPool)
				{
					ObjPools[Tables[0].TableName] = Rows;
				}
				return Rows;
				
			}
			else
			{
				return (TableRow[])ObjPools[Tables[0].TableName] ;
			}
			
		}

		/// <summary>
		/// Shares its cache entry with the unordered overload, so a cached result keeps the order
		/// of whichever call loaded it.
		/// </summary>
		public static TableRow[] GetAllRows(Type ATableType , bool AIsRefresh , string AOrder )
		{
			TableAttribute[] Tables = (TableAttribute[])ATableType.GetCustomAttributes(Type.GetType("Milario.ORMaperBuilder.ORMaperWebServiceBase.TableAttribute") , false);
			
			if(AIsRefresh && ObjPools.Contains(Tables[0].TableName) )
			{
				ObjPools.Remove(Tables[0].TableName);
			}
			
			if(!Tables[0].ObjectPool || !ObjPools.Contains(Tables[0].TableName))
			{
				// Validated because AOrder is concatenated into the SQL.
				CheckOrderClause(ATableType , AOrder);
				string sql = "select * from " + Tables[0].TableName + " order by " + AOrder;
			
				TableRow[] Rows = GetTableRows(ATableType , sql);		

				if(Tables[0].ObjectPool)
				{
					ObjPools[Tables[0].TableName] = Rows;
				}
				return Rows;
			}
			else
			{
				return (TableRow[])ObjPools[Tables[0].TableName] ;
			}
			
		}


		/// <summary>
		/// Looks a row up by the FieldAttribute primary-key fields of ARow, either in the cached
		/// rows or with a query, and returns the first match or null.
		/// </summary>
		public static TableRow GetSingleRow(TableRow ARow)
		{
			TableAttribute[] Tables = (TableAttribute[])ARow.GetType().GetCustomAttributes(Type.GetType("Milario.ORMaperBuilder.ORMaperWebServiceBase.TableAttribute") , false);
			
			if(Tables[0].ObjectPool)
			{
				TableRow[] Rows = GetAllRows(ARow.GetType() , false);
				if(Rows == null)
					return null;
				
				ArrayList Found = new ArrayList();
				foreach(TableRow row in Rows)
				{
					Found.Add(row);
				}

				FieldInfo[] RowFields = ARow.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
				foreach(FieldInfo RowField in RowFields)
				{
					ArrayList Matched = new ArrayList();
					FieldAttribute[] Attributes = (FieldAttribute[])RowField.GetCustomAttributes(Type.GetType("Milario.ORMaperBuilder.ORMaperWebServiceBase.FieldAttribute") , false);
					if(Attributes!=null && Attributes.Length >0 && Attributes[0].IsPK)
					{
						foreach(TableRow row in Found)
						{
							// Compares the trimmed strings from GetFieldsValue, so dates match on
							// short date and short time only.
							if(GetFieldsValue(RowField , ARow ).ToString().Trim() == GetFieldsValue(RowField , row ).ToString().Trim())
							{
								Matched.Add(row);
							}
						}
						if(Matched.Count ==0)
						{
							return null;
						}
						else
						{
							Found = Matched;
						}
					}
				}
				
				if(Found.Count > 0)
				{
					return (TableRow)	Found[0] ;
				}
				
			}
			else
			{
				// Starting from 1=1 lets each key add an " and ..." term the same way; with no key
				// fields the whole table is read and the first row returned.
				string  sql = "select * from " + Tables[0].TableName + " where 1=1";
				FieldInfo[] RowFields = ARow.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
				foreach(FieldInfo RowField in RowFields)
				{
					FieldAttribute[] Attributes = (FieldAttribute[])RowField.GetCustomAttributes(Type.GetType("Milario.ORMaperBuilder.ORMaperWebServiceBase.FieldAttribute") , false);
					if(Attributes!=null && Attributes.Length >0 && Attributes[0].IsPK)
					{
						// Example: text key Name with value O'Neil adds and Name='O''Neil';
						// numeric key Id with value 12 adds and Id=12.
						string quote = (Attributes[0].FieldType.Trim() == "N") ? "" : "'";
						string aValue = GetFieldsValue(RowField , ARow ).ToString();
						if(quote != "")
						{
							aValue = aValue.Replace("'", "''");
						}
						else
						{
							aValue = NumericLiteral(aValue);
						}
						sql = sql + " and " + Attributes[0].FieldName + "=" + quote + aValue + quote ;
					}
				}

				TableRow[] Rows = GetTableRows(ARow.GetType() , sql);

				if(Rows == null)
				{
					ARow = null ;
				}
				else
				{
					ARow =  Rows[0] ;
				}			
				return ARow;
			}
			return null;
		}

		/// <summary>
		/// The connection goes back to the pool, but is not handed out again until the caller
		/// closes the reader.
		/// </summary>
		public static OleDbDataReader GetTableRows(string  ASQL)
		{
			DbConnectPool.Connection MyConn = DbConnectPool.Instance.GetConnection();
			try
			{
				Selector Selector = new Selector(MyConn);
				return Selector.GetTableRows( ASQL);
			}
			finally
			{
				MyConn.Close();
			}
		}

		/// <summary>
		/// Query by example: each attributed field whose value string is neither empty nor "0"
		/// becomes an equality filter. So 0, false (which becomes "0"), DateTime.MinValue, null and
		/// empty strings cannot be searched for.
		/// </summary>
		public static TableRow[] GetRows(TableRow ARow)
		{
			TableAttribute[] Tables = (TableAttribute[])ARow.GetType().GetCustomAttributes(Type.GetType("Milario.ORMaperBuilder.ORMaperWebServiceBase.TableAttribute") , false);
			
			if(Tables[0].ObjectPool)
			{
				TableRow[] Rows = GetAllRows(ARow.GetType() , false);
				if(Rows == null)
					return null;
				
				ArrayList Found = new ArrayList();
				foreach(TableRow row in Rows)
				{
					Found.Add(row);
				}

				FieldInfo[] RowFields = ARow.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
				foreach(FieldInfo RowField in RowFields)
				{
					ArrayList Matched = new ArrayList();
					FieldAttribute[] Attributes = (FieldAttribute[])RowField.GetCustomAttributes(Type.GetType("Milario.ORMaperBuilder.ORMaperWebServiceBase.FieldAttribute") , false);
					if(Attributes!=null && Attributes.Length >0 )
					{
						string aValue = "";
						try
						{
							// A failed read leaves the value empty, so that field is not used as a
							// filter.
							aValue = GetFieldsValue(RowField , ARow ).ToString().Trim();
						}
						catch
						{}

						if(aValue != "" && aValue != "0")
						{
							foreach(TableRow row in Found)
							{
							
								if(aValue == GetFieldsValue(RowField , row ).ToString().Trim())
								{
									Matched.Add(row);
								}
							}
							if(Matched.Count ==0)
							{
								// A filter that matches nothing returns null rather than an empty
								// array.
								return null;
							}
							else
							{
								Found = Matched;
							}
						}
					}
				}
				TableRow[] newRows = new TableRow[Found.Count];
				for(int i=0;i<Found.Count;i++)
				{
					newRows[i] = (TableRow) Found[i] ;		
				}
				return  newRows;
				
			}
			else
			{
				// Applies the same filter rules as above, but builds SQL instead.
				string  sql = "select * from " + Tables[0].TableName + " where 1=1";
				FieldInfo[] RowFields = ARow.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
				foreach(FieldInfo RowField in RowFields)
				{
					FieldAttribute[] Attributes = (FieldAttribute[])RowField.GetCustomAttributes(Type.GetType("Milario.ORMaperBuilder.ORMaperWebServiceBase.FieldAttribute") , false);
					if(Attributes!=null && Attributes.Length >0 )
					{
						string aValue = "";
						try
						{
							aValue = GetFieldsValue(RowField , ARow ).ToString().Trim();
						}
						catch
						{}

						if(aValue != "" && aValue != "0")
						{
							string quote = (Attributes[0].FieldType.Trim() == "N") ? "" : "'";
							if(quote != "")
							{
								aValue = aValue.Replace("'", "''");
							}
							else
							{
								aValue = NumericLiteral(aValue);
							}
							sql = sql + " and " + Attributes[0].FieldName + "=" + quote + aValue + quote ;
						}
					}
				}
				return GetTableRows(ARow.GetType() , sql);
			}
		}



		/// <summary>
		/// Runs on its own connection without a transaction, unlike CreateRow.
		/// </summary>
		public static TableRow Update(TableRow ARow) 
		{
			DbConnectPool.Connection MyConn = DbConnectPool.Instance.GetConnection();
			try
			{
				Updator Updator = new Updator(MyConn);
				return Updator.Update(ARow);
			}
			finally
			{
				MyConn.Close();
			}
		}

		public static TableRow UpdateImage(TableRow ARow) 
		{
			DbConnectPool.Connection MyConn = DbConnectPool.Instance.GetConnection();
			try
			{
				Updator Updator = new Updator(MyConn);
				return Updator.UpdateImage(ARow);
			}
			finally
			{
				MyConn.Close();
			}
		}
		

		public static TableRow [] Update(TableRow [] ARows)
		{
			DbConnectPool.Connection MyConn = DbConnectPool.Instance.GetConnection();
			try
			{
				Updator Updator = new Updator(MyConn);
				return Updator.Update(ARows) ;
			}
			finally
			{
				MyConn.Close();
			}
		}

		public static void Update(string ASQL)
		{
			DbConnectPool.Connection MyConn = DbConnectPool.Instance.GetConnection();
			try
			{
				Updator Updator = new Updator(MyConn);
				Updator.Update(ASQL);
			}
			finally
			{
				MyConn.Close();
			}
		}

		/// <summary>
		/// The insert runs in its own transaction: commit on success; otherwise roll back and
		/// rethrow with the message only.
		/// </summary>
		public static TableRow CreateRow(TableRow ARow)
		{
			DbConnectPool.Connection MyConn = DbConnectPool.Instance.GetConnection();
			MyConn.BeginTrans();
			try
			{
				Creator Creator = new Creator(MyConn);
				TableRow Row = Creator.CreateRow(ARow);
				MyConn.Commit();
				return Row;
			}
			catch(Exception e)
			{
				MyConn.RollBack();
				throw new Exception(e.Message);	
			}
			finally
			{
				MyConn.Close();
			}
		}
		
		public static TableRow CreateImageRow(TableRow ARow)
		{
			DbConnectPool.Connection MyConn = DbConnectPool.Instance.GetConnection();
			MyConn.BeginTrans();
			try
			{
				Creator Creator = new Creator(MyConn);
				TableRow Row = Creator.CreateImageRow(ARow);
				MyConn.Commit();
				return Row;
			}
			catch(OleDbException e)
			{
				MyConn.RollBack();
				throw new Exception(e.Message);	
			}
			finally
			{
				MyConn.Close();
			}
		}

		public static void Delete(TableRow ARow)
		{
			DbConnectPool.Connection MyConn = DbConnectPool.Instance.GetConnection();
			try
			{
				Deletor Deletor = new Deletor(MyConn);
				Deletor.Delete(ARow) ;
			}
			finally
			{
				MyConn.Close();
			}
		}

		public static void DeleteRows(TableRow ARow)
		{
			DbConnectPool.Connection MyConn = DbConnectPool.Instance.GetConnection();
			try
			{
				Deletor Deletor = new Deletor(MyConn);
				Deletor.DeleteRows(ARow) ;
			}
			finally
			{
				MyConn.Close();
			}
		}

		public static void Delete(string ASQL)
		{
			DbConnectPool.Connection MyConn = DbConnectPool.Instance.GetConnection();
			try
			{
				Deletor Deletor = new Deletor(MyConn);
				Deletor.Delete(ASQL) ;
			}
			finally
			{
				MyConn.Close();
			}
		}

		/// <summary>
		/// Makes a number safe to write unquoted in SQL. It parses in the current culture and
		/// writes in invariant form: with a comma-decimal culture, "1.234,5" becomes 1234.5.
		/// Decimal is tried first to keep exact digits; "1e30" is beyond decimal range and becomes
		/// 1E+30 through double. Anything else throws FormatException.
		/// </summary>
		private static string NumericLiteral(string AValue)
		{
			decimal dec;
			if(decimal.TryParse(AValue.Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out dec))
				return dec.ToString(CultureInfo.InvariantCulture);
			double dbl;
			if(double.TryParse(AValue.Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out dbl))
				return dbl.ToString("R", CultureInfo.InvariantCulture);
			throw new FormatException("Value is not a number: " + AValue);
		}

		/// <summary>
		/// Each comma-separated item must be one column name, optionally in brackets, optionally
		/// followed by asc or desc, matching some FieldAttribute.FieldName regardless of case.
		/// "Name desc, [Id]" passes; "Name desc, 1" throws, and so does an empty string, whose
		/// single item has no parts.
		/// </summary>
		private static void CheckOrderClause(Type ATableType , string AOrder)
		{
			if(AOrder == null)
				throw new ArgumentNullException("AOrder");
			FieldInfo[] RowFields = ATableType.GetFields(BindingFlags.Public | BindingFlags.Instance);
			foreach(string item in AOrder.Split(','))
			{
				string[] parts = item.Trim().Split(new char[]{' ', '\t', '\r', '\n'}, StringSplitOptions.RemoveEmptyEntries);
				bool valid = parts.Length == 1 || (parts.Length == 2 && (string.Compare(parts[1], "asc", true) == 0 || string.Compare(parts[1], "desc", true) == 0));
				bool found = false;
				if(valid)
				{
					string name = parts[0].TrimStart('[').TrimEnd(']');
					foreach(FieldInfo RowField in RowFields)
					{
						FieldAttribute[] Attributes = (FieldAttribute[])RowField.GetCustomAttributes(typeof(FieldAttribute) , false);
						if(Attributes.Length > 0 && string.Compare(Attributes[0].FieldName.Trim(), name, true) == 0)
						{
							found = true;
							break;
						}
					}
				}
				if(!found)
					throw new ArgumentException("Invalid order clause: " + AOrder, "AOrder");
			}
		}

		/// <summary>
		/// Normalizes a field value into the string used in SQL and key comparisons. Null and
		/// DateTime.MinValue become empty, other dates become short date plus short time in the
		/// current culture, and booleans become "1" or "0". Byte arrays come back unchanged;
		/// everything else goes through Convert.ToString.
		/// </summary>
		internal static object GetFieldsValue(FieldInfo AField , TableRow ARow)
		{
			object retVal = AField.GetValue(ARow) ;
			if(retVal == null)
			{
				return "";
			}
			switch (retVal.GetType().ToString())
			{
				
				case "System.DateTime":
					DateTime tmpDate = (DateTime)retVal;
					if(tmpDate == DateTime.MinValue)
						return "" ;
					else
					{
						return tmpDate.ToShortDateString() + " " + tmpDate.ToShortTimeString() ;
					}
					
				case "System.Boolean":
					if((bool)retVal)
						return "1";
					else
						return "0";

				case "System.Byte[]":
					return retVal;
				
				default:
					return Convert.ToString(retVal );
			}
			
		}


	}

}
