/*
 * Marks a row class with its table name and whether DbOperator caches all its rows in ObjPools
 * under that name.
 */
using System;

namespace Milario.ORMaperBuilder.ORMaperWebServiceBase
{
	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	public class TableAttribute : Attribute
	{
		private bool _ObjectPool;
		private string _TableName = string.Empty;

		public TableAttribute(string AName, bool AIsPool)
		{
			_TableName = AName;
			_ObjectPool = AIsPool;
		}

		public string TableName
		{
			get
			{
				return _TableName;
			}
		}

		public bool ObjectPool
		{
			get
			{
				return _ObjectPool;
			}
		}
	}
}
