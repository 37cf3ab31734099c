/*
 * Attaches column metadata to a row field: database column name, type code, length, primary-key
 * flag and auto flag, all read back through reflection. The type code "N" makes values go into SQL
 * unquoted; any other code is quoted.
 */
using System;

namespace Milario.ORMaperBuilder.ORMaperWebServiceBase
{
	/// <summary>
	/// Only one per field is allowed, which matches the reflection code reading only element 0.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field, Inherited = false)]
	public class FieldAttribute : Attribute
	{
		private int _FieldLength;
		private bool _IsPK;
		private bool _IsAuto;
		private string _FieldName = string.Empty;
		private string _FieldType = string.Empty;
		internal string TitleName = string.Empty;
		internal string Value = string.Empty;

		public FieldAttribute(string AName, string AType, int ALen, bool AIsPK, bool AIsAuto)
		{
			_FieldName = AName;
			_FieldType = AType;
			_FieldLength = ALen;
			_IsPK = AIsPK;
			_IsAuto = AIsAuto;
		}

		public bool IsAuto
		{
			get
			{
				return _IsAuto;
			}
		}

		public bool IsPK
		{
			get
			{
				return _IsPK;
			}
		}

		public string FieldName
		{
			get
			{
				return _FieldName;
			}
		}

		public string FieldType
		{
			get
			{
				return _FieldType;
			}
		}

		public int FieldLength
		{
			get
			{
				return _FieldLength;
			}
		}
	}
}
