/*
 * Typed wrappers over Attribute.GetCustomAttribute that return the attribute of type A on an
 * assembly or member, cast to A.
 */
using System;
using System.Reflection;

namespace CalvaVan.Utility
{
	public class AttributeUtility
	{
		public static A GetAttribute<A>(Assembly assembly) 
			where A : Attribute
		{
			return (A)Attribute.GetCustomAttribute(assembly, typeof(A));
		}

		public static A GetAttribute<A>(MemberInfo memberInfo) 
			where A : Attribute
		{
			return (A)Attribute.GetCustomAttribute(memberInfo, typeof(A));
		}
	}
}
