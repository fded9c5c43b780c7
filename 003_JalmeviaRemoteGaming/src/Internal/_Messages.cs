using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Jalmevia.Serialization;

namespace Jalmevia.RemoteGaming.Internal
{
	/// <summary>
	/// The first message of the server: the common assemblies and the table of synchronised properties.
	/// </summary>
	[Serializable]
	internal sealed class _InitializationData
	{
		internal Assembly[] _commonAssemblies;
		internal RemoteGameProperty[] _propertyInfos;

		public _InitializationData(Assembly[] commonAssemblies)
		{
			this._commonAssemblies = commonAssemblies;

			RemoteGameProperty._propertiesLock.EnterReadLock();
			try
			{
				this._propertyInfos = RemoteGameProperty._properties.ToArray();
			}
			finally
			{
				RemoteGameProperty._propertiesLock.ExitReadLock();
			}
		}

		public void AddDefaultTypes(BinarySerializer serializer)
		{
			foreach (Type type in this._commonAssemblies.SelectMany(assembly => assembly.GetTypes()))
				serializer.AddDefaultTypeRecursive(type);
		}

		internal BinarySerializer _CreateSerializer(Type messageType)
		{
			BinarySerializer serializer = new BinarySerializer();
			serializer.AddRecommendedDefaults();
			serializer.AddDefaultTypeRecursive(messageType);
			this.AddDefaultTypes(serializer);
			return serializer;
		}
	}

	/// <summary>
	/// A message of the server to one participant.
	/// </summary>
	[Serializable]
	internal sealed class _ServerChangesInfo
	{
		// Changes when the participant enters another room; the client then drops all its components.
		internal Int64 _participantId;
		internal Int64[] _removedComponents;
		internal KeyValuePair<Type, Int64>[] _addedComponents;
		internal _ComponentChanges _componentChanges;
		internal _VolatileValues _volatileValues;
		internal KeyValuePair<Int64, Object>[] _requestResults;
		internal RemoteGameRequest _request;
	}

	/// <summary>
	/// A message of a client to the server.
	/// </summary>
	[Serializable]
	internal sealed class _ClientChangesInfo
	{
		internal Int64 _clientId;
		internal _ComponentChanges _changes;
		internal RemoteGameRequest _request;
		internal KeyValuePair<Int64, Object>[] _requestResults;
	}

	/// <summary>
	/// Values by property index, by component id. Versions rise by one for each such message of a
	/// connection and direction.
	/// </summary>
	[Serializable]
	internal sealed class _ComponentChanges
	{
		internal readonly Int64 _version;
		internal readonly Int64 _participantId;
		internal readonly KeyValuePair<Int64, KeyValuePair<Int32, Object>[]>[] _changes;

		public _ComponentChanges(Int64 version, Int64 participantId, KeyValuePair<Int64, KeyValuePair<Int32, Object>[]>[] changes)
		{
			this._version = version;
			this._participantId = participantId;
			this._changes = changes;
		}
	}

	/// <summary>
	/// Values that only matter when they are the newest, by component id.
	/// </summary>
	[Serializable]
	internal sealed class _VolatileValues
	{
		internal Int64 _version;
		internal KeyValuePair<Int64, KeyValuePair<Int32, Object>[]>[] _values;
	}
}
