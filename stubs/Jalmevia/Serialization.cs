// Stand-in for the maker's core library (namespace Jalmevia.Serialization): hands on to the framework's BinaryFormatter.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Jalmevia.Serialization
{
	public sealed class BinarySerializer
	{
		readonly BinaryFormatter _formatter = new BinaryFormatter();
		readonly HashSet<Type> _defaultTypes = new HashSet<Type>();

		public StreamingContext Context
		{
			get { return _formatter.Context; }
			set { _formatter.Context = value; }
		}

		// BinaryFormatter writes every type by name, so registered types are only recorded.
		public void AddRecommendedDefaults()
		{
		}

		public void AddDefaultTypeRecursive(Type type)
		{
			_defaultTypes.Add(type);
		}

		public void Serialize(Stream stream, Object value)
		{
			_formatter.Serialize(stream, value);
		}

		public Object Deserialize(Stream stream)
		{
			return _formatter.Deserialize(stream);
		}
	}
}
