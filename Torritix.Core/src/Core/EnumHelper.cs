/*
 * Converts names or underlying values to enum members, falling back to the caller's default
 * instead of throwing when nothing matches.
 */
using System.Collections;

namespace Torritix.Core
{
	public static class EnumHelper
	{
		public static T FromName<T>(string strValue, T defaultValue)
		{
			if (!typeof (T).IsEnum)
				throw new System.ArgumentException("Method FromName can be used with enums only");

			if (!string.IsNullOrEmpty(strValue))
			{
				IEnumerator values = System.Enum.GetValues(typeof(T)).GetEnumerator();
				while (values.MoveNext())
				{
					T entity = (T) values.Current;
					// The input is trimmed and the comparison ignores case, so " red " matches
					// Red.
					if (entity.ToString().ToLower().Equals(strValue.Trim().ToLower()))
					{
						return entity;
					}
				}
			}
			return defaultValue;
		}

		public static T FromValue<T, TU>(TU backingValue, T defaultValue)
		{
			System.Type type = typeof(T);
			// TU must be exactly the underlying type, so passing a long for an int enum throws.
			// For a value with no member, GetName gives null and FromName returns the default.
			if (typeof (TU) !=
			    System.Enum.GetUnderlyingType(type))
				throw new System.ArgumentException("Type of backing value and underlying type are not the same");

			return EnumHelper.FromName<T>(System.Enum.GetName(type, backingValue), defaultValue);
		}
	}
}
