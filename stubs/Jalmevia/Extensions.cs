// Stand-in for the maker's core library (namespace Jalmevia.Extensions): only the members this project calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

namespace Jalmevia.Extensions
{
	public static class DictionaryExtensions
	{
		public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key)
		{
			TValue value;
			dictionary.TryGetValue(key, out value);
			return value;
		}
	}

	public static class TypeExtensions
	{
		/// <summary>
		/// Every type of the assembly that derives from the given type, directly or not.
		/// </summary>
		public static ReadOnlyCollection<Type> GetSubClassesRecursive(this Type type, Assembly assembly)
		{
			return assembly.GetTypes().Where(t => t.IsSubclassOf(type)).ToList().AsReadOnly();
		}
	}
}
