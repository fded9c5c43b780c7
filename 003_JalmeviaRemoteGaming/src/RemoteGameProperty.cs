using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

using Jalmevia.RemoteGaming.Internal;

namespace Jalmevia.RemoteGaming
{
	/// <summary>
	/// A synchronised property: an abstract property of a component class of the common assemblies.
	/// Its index in _properties is the number that travels with its values.
	/// </summary>
	[Serializable]
	public sealed class RemoteGameProperty
	{
		internal const BindingFlags _Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		internal static readonly List<RemoteGameProperty> _properties = new List<RemoteGameProperty>();
		internal static readonly ReaderWriterLockSlim _propertiesLock = new ReaderWriterLockSlim();
		static readonly HashSet<Assembly> _commonAssemblies = new HashSet<Assembly>();

		readonly Type _declaringType;
		readonly String _name;

		RemoteGameProperty(PropertyInfo property)
		{
			this._declaringType = property.DeclaringType;
			this._name = property.Name;
		}

		public PropertyInfo GetPropertyInfo()
		{
			return this._declaringType.GetProperty(this._name, _Flags);
		}

		/// <summary>
		/// On the server: numbers the abstract properties of the component classes of the given
		/// assemblies. Numbers given before stay.
		/// </summary>
		internal static void _Register(Assembly[] commonAssemblies)
		{
			_propertiesLock.EnterWriteLock();
			try
			{
				foreach (Assembly assembly in commonAssemblies)
				{
					if (!_commonAssemblies.Add(assembly))
						continue;

					foreach (Type type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(RemoteGameComponent))))
						foreach (PropertyInfo property in type.GetProperties(_Flags))
						{
							MethodInfo accessor = property.GetGetMethod(true) ?? property.GetSetMethod(true);
							if (!accessor.IsAbstract)
								continue;

							RemoteGameProperty remoteGameProperty = new RemoteGameProperty(property);
							_properties.Add(remoteGameProperty);
							_AssemblyGenerator._propertiesDictionary.Add(property, remoteGameProperty);
						}
				}
			}
			finally
			{
				_propertiesLock.ExitWriteLock();
			}
		}

		/// <summary>
		/// On the server: the type, or its first base type, that belongs to a common assembly. A
		/// component travels to the clients as that type.
		/// </summary>
		internal static Type _GetCommonType(Type type)
		{
			_propertiesLock.EnterReadLock();
			try
			{
				while (!_commonAssemblies.Contains(type.Assembly))
					type = type.BaseType;
				return type;
			}
			finally
			{
				_propertiesLock.ExitReadLock();
			}
		}
	}

	public sealed class RemoteGamePropertyChange
	{
		internal RemoteGamePropertyChange(Object oldValue, Object newValue)
		{
			this.OldValue = oldValue;
			this.NewValue = newValue;
		}

		public Object OldValue { get; private set; }

		public Object NewValue { get; private set; }
	}

	/// <summary>
	/// The changed properties of one component.
	/// </summary>
	public sealed class RemoteGamePropertyChanges
		: Dictionary<RemoteGameProperty, RemoteGamePropertyChange>
	{
		internal void _Set(RemoteGameProperty property, RemoteGamePropertyChange change)
		{
			// A property changed twice in one batch keeps its first old value.
			RemoteGamePropertyChange oldChange;
			if (this.TryGetValue(property, out oldChange))
				change = new RemoteGamePropertyChange(oldChange.OldValue, change.NewValue);

			this[property] = change;
		}
	}

	/// <summary>
	/// The changed components of one batch, with their changed properties.
	/// </summary>
	public sealed class RemoteGameComponentChanges
		: Dictionary<RemoteGameComponent, RemoteGamePropertyChanges>
	{
		internal RemoteGamePropertyChanges _GetOrCreateValue(RemoteGameComponent component)
		{
			RemoteGamePropertyChanges changes;
			if (!this.TryGetValue(component, out changes))
			{
				changes = new RemoteGamePropertyChanges();
				this.Add(component, changes);
			}
			return changes;
		}

		internal void _RemoveEmptyChanges()
		{
			foreach (RemoteGameComponent component in this.Where(pair => pair.Value.Count == 0).Select(pair => pair.Key).ToList())
				this.Remove(component);
		}
	}
}
