/*
 * Keeps one process-wide pool of OLE DB connections and grows it on demand up to a cap. Callers
 * get a Connection from the singleton through GetConnection. That call reuses a free connection,
 * opens a new one while the pool is under LinkNum, or polls once a second for up to 30 rounds and
 * then returns null. Each Connection has a one-second timer that counts seconds since its last
 * command and releases the connection itself after 30 idle seconds. Close hands a connection back
 * by rolling back any open transaction and clearing its used flag; the OleDbConnection itself
 * stays open for reuse.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.OleDb ;
using System.Threading;

namespace Milario.ORMaperBuilder.ORMaperWebServiceBase
{
	public class DbConnectPool
	{
		/// <summary>
		/// Each new Connection reads this in its constructor, so a change affects only connections
		/// opened afterwards.
		/// </summary>
		public static string ConnectString = "Provider=SQLOLEDB.1;Initial Catalog=SampleDb;Data Source=dbserver.example;User ID=sa;Password=<password>";
		private static DbConnectPool _Instance = null;
		private static object InstanceSync = new object();
		/// <summary>
		/// Shared cap on pooled connections; 0 means unset, and the first constructor call turns it
		/// into 10.
		/// </summary>
		private static int _LinkNum = 0;

		private ArrayList Links = new ArrayList();
		private object SyncObject = new object();

		internal DbConnectPool()
		{
			if(_LinkNum == 0)
				_LinkNum = 10;
		}

		public static DbConnectPool Instance
		{
			get
			{
				// The lock makes concurrent first calls agree on a single instance.
				lock(InstanceSync)
				{
					if(_Instance == null)
					{
						_Instance = new DbConnectPool();
					}
				}
				return _Instance;
			}
		}

		/// <summary>
		/// GetConnection reads this on every call, so raising it lets the pool grow; lowering it
		/// removes no existing connection.
		/// </summary>
		public static int LinkNum
		{
			get
			{
				return _LinkNum;
			}
			set
			{
				_LinkNum = value;
			}
		}

		public int GetPoolLinks()
		{
			return Links.Count;
		}

		/// <summary>
		/// Returns null on an empty pool, otherwise one line per connection in pool order with its
		/// 1-based number, used flag and OleDbConnection state.
		/// </summary>
		public string[] GetLinkStatus()
		{
			int index = 0;
			if(Links.Count == 0)
				return null;

			string[] status = new string[Links.Count];
			string line;
			foreach(Connection conn in Links)
			{
				line = "连接" + Convert.ToString(index + 1) + " 使用状态:" + (conn.IsUsed ? "使用中" : "未使用");
				line = line + " 数据库状态" + conn.Conn.State.ToString();
				status[index] = line;
				index++;
			}
			return status;
		}

		public Connection GetConnection()
		{
			// The whole search, including the sleeps, runs under SyncObject, so other callers
			// block until this one returns.
			lock(SyncObject)
			{
				try
				{
					// Up to 30 rounds with a one-second sleep each, so a caller waits about 30
					// seconds before getting null.
					int retry = 30;
					while(retry != 0)
					{
						foreach(Connection conn in Links)
						{
							if(!conn.IsUsed)
							{
								// IsUsed was just seen false, so ReStart does not return early; it
								// marks the connection used and resets its idle count.
								conn.ReStart();
								return conn;
							}
						}

						if(Links.Count < LinkNum)
						{
							// The constructor opens the connection right away, so an open failure
							// lands in the catch below.
							Connection newConn = new Connection();
							newConn.ReStart();
							Links.Add(newConn);
							return newConn;
						}

						retry--;
						Thread.Sleep(1000);
					}
					return null;
				}
				catch(Exception e)
				{
					Console.Write(e.Message);
					// Writes the message to the console, then throws a new Exception that carries
					// only the original message.
					throw new Exception("数据库连接失败，请联系管理员:" + e.Message);
				}
			}
		}

		public class Connection
		{
			private bool _IsUsed;
			private int _LinkTime;
			/// <summary>
			/// Set by BeginTrans and passed to every command, so commands run inside it until
			/// Commit, RollBack or Close clears it.
			/// </summary>
			internal OleDbTransaction MyTrans;
			private OleDbConnection MyConn = new OleDbConnection();
			/// <summary>
			/// Only the latest reader is kept; IsUsed and the idle release both look at it.
			/// </summary>
			private OleDbDataReader MyReader;
			private string _Guid = string.Empty;
			/// <summary>
			/// Elapsed fires on a thread-pool thread, so AddLinkTime runs alongside the caller's
			/// own use of the connection.
			/// </summary>
			private System.Timers.Timer Timer = new System.Timers.Timer(1000);

			internal Connection()
			{
				_Guid = System.Guid.NewGuid().ToString();
				MyConn.ConnectionString = DbConnectPool.ConnectString;
				MyConn.Open();
				Timer.Elapsed += new System.Timers.ElapsedEventHandler(AddLinkTime);
				Timer.Start();
			}

			internal OleDbConnection Conn
			{
				get
				{
					return MyConn;
				}
			}

			internal string Guid
			{
				get
				{
					return _Guid;
				}
			}

			/// <summary>
			/// A connection whose last reader is still open counts as used, even after Close.
			/// </summary>
			internal bool IsUsed
			{
				get
				{
					return _IsUsed || (MyReader != null && !MyReader.IsClosed);
				}
			}

			internal int LinkTime
			{
				get
				{
					return _LinkTime;
				}
			}

			internal void BeginTrans()
			{
				MyTrans = MyConn.BeginTransaction();
			}

			internal void Commit()
			{
				if(MyTrans != null)
				{
					MyTrans.Commit();
					MyTrans = null;
				}
			}

			internal void RollBack()
			{
				if(MyTrans != null)
				{
					MyTrans.Rollback();
					MyTrans = null;
				}
			}

			/// <summary>
			/// The connection is closed and reopened only when it is not open, and a leftover
			/// transaction is rolled back first; the timer is restarted because Close stopped it.
			/// </summary>
			internal void ReStart()
			{
				if(IsUsed)
					return;

				if(MyConn.State != ConnectionState.Open)
				{
					if(MyTrans != null)
					{
						MyTrans.Rollback();
						MyTrans = null;
					}
					MyConn.Close();
					MyConn.Open();
				}
				Timer.Start();
				_IsUsed = true;
				_LinkTime = 0;
			}

			/// <summary>
			/// Ticks once a second; a connection held for about 30 seconds since its last command,
			/// with no open transaction or reader, is closed and marked free.
			/// </summary>
			private void AddLinkTime(object sender, System.Timers.ElapsedEventArgs e)
			{
				// After ReStart the count is 0 and each tick adds 1, so the 31st tick with no
				// command releases the connection. If a transaction or reader is open at 30, the
				// count goes past 30 and no release happens until a command resets it.
				if(_LinkTime == 30 && _IsUsed && MyTrans == null && (MyReader == null || MyReader.IsClosed))
				{
					Close();
					_IsUsed = false;
					return;
				}
				_LinkTime++;
			}

			/// <summary>
			/// Uncommitted work is rolled back. A connection in Executing state is reopened, and
			/// the flag is cleared so the pool can hand it out again. An open reader still keeps
			/// IsUsed true.
			/// </summary>
			public void Close()
			{
				Timer.Stop();
				if(MyTrans != null)
				{
					MyTrans.Rollback();
					MyTrans = null;
				}
				if(Conn.State == ConnectionState.Executing)
				{
					Conn.Close();
					Conn.Open();
				}
				_IsUsed = false;
				_LinkTime = 0;
			}

			public int ExecuteNoQuery(string ASql)
			{
				// Binds to the current transaction, which is null when none is open; resetting the
				// counter marks activity for the idle release.
				OleDbCommand cmd = new OleDbCommand(ASql, MyConn, MyTrans);
				_LinkTime = 0;
				try
				{
					return cmd.ExecuteNonQuery();
				}
				catch(Exception e)
				{
					// Callers get a plain Exception with only the message, not the OleDbException.
					throw new Exception(e.Message);
				}
				finally
				{
					cmd.Dispose();
				}
			}

			public object ExecuteScalar(string ASql)
			{
				OleDbCommand cmd = new OleDbCommand(ASql, MyConn, MyTrans);
				_LinkTime = 0;
				try
				{
					return cmd.ExecuteScalar();
				}
				catch(Exception e)
				{
					throw new Exception(e.Message);
				}
				finally
				{
					cmd.Dispose();
				}
			}

			/// <summary>
			/// The caller owns the reader; until it is closed, IsUsed stays true and the pool skips
			/// this connection.
			/// </summary>
			public OleDbDataReader ExcuteReader(string ASql)
			{
				try
				{
					OleDbCommand cmd = new OleDbCommand(ASql, MyConn, MyTrans);
					_LinkTime = 0;
					MyReader = cmd.ExecuteReader();
					return MyReader;
				}
				catch(Exception e)
				{
					throw new Exception(e.Message);
				}
			}
		}
	}
}
