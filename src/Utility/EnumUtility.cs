/*
 * Returns the values of an enumeration's constants as boxed objects, read from its public static
 * fields; a non-enum type raises ArgumentException.
 */
using System;
using System.Reflection;

namespace CalvaVan.Utility
{
	public class EnumUtility
	{
		public static object[] GetEnumValues(Type type)
		{
			if (!type.IsEnum)
				throw new ArgumentException("Type should be an enumeration.", "type");
			FieldInfo[] fields = type.GetFields(BindingFlags.Static | BindingFlags.Public);
			object[] result = new object[fields.Length];
			for (int i = 0; i < fields.Length; i++)
				result[i] = fields[i].GetValue(null);
			return result;
		}
	}
}
