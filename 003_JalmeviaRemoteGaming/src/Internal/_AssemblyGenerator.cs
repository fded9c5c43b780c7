/*
 * Builds at run time, for an abstract component class, a sealed subclass whose abstract property
 * accessors call RemoteGameComponent's _GetValue or _SetValue with the property's index in
 * RemoteGameProperty._properties. GetConstructor caches one constructor per type under a lock and
 * generates the subclass on the first request. All generated types share one dynamic module.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace Jalmevia.RemoteGaming.Internal
{
	/// <summary>
	/// Emits, for an abstract component class, a subclass that implements each abstract property over
	/// the component's values by the property's index.
	/// </summary>
	internal static class _AssemblyGenerator
	{
		/// <summary>
		/// Maps a PropertyInfo to its registered RemoteGameProperty; an abstract property missing
		/// from it makes _Generate throw.
		/// </summary>
		internal static readonly Dictionary<PropertyInfo, RemoteGameProperty> _propertiesDictionary = new Dictionary<PropertyInfo, RemoteGameProperty>();
		static readonly Dictionary<Type, ConstructorInfo> _constructors = new Dictionary<Type, ConstructorInfo>();
		static ModuleBuilder _module;

		/// <summary>
		/// The parameterless constructor of the type, or of its generated subclass where it is abstract.
		/// </summary>
		public static ConstructorInfo GetConstructor(Type type)
		{
			lock (_constructors)
			{
				ConstructorInfo constructor;
				if (!_constructors.TryGetValue(type, out constructor))
				{
					// A non-abstract type uses its own parameterless constructor, whatever its
					// visibility.
					constructor = type.IsAbstract ? _Generate(type) : type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
					_constructors.Add(type, constructor);
				}
				return constructor;
			}
		}

		static ConstructorInfo _Generate(Type type)
		{
			// Created once; _Generate is only reached inside GetConstructor's lock.
			if (_module == null)
				_module = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("Jalmevia.RemoteGaming.Generated"), AssemblyBuilderAccess.Run).DefineDynamicModule("Generated");

			TypeBuilder typeBuilder = _module.DefineType(type.FullName + "_Generated", TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.Serializable, type);
			ILGenerator il = typeBuilder.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, Type.EmptyTypes).GetILGenerator();
			il.Emit(OpCodes.Ldarg_0);
			// The generated constructor only calls the base class's parameterless constructor.
			il.Emit(OpCodes.Call, type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null));
			il.Emit(OpCodes.Ret);

			// The read lock keeps the table unchanged between the lookup and IndexOf while this
			// type is built.
			RemoteGameProperty._propertiesLock.EnterReadLock();
			try
			{
				// Walks from the type up to, but not including, RemoteGameComponent, so abstract
				// properties declared in base classes are implemented too.
				for (Type baseType = type; baseType != typeof(RemoteGameComponent); baseType = baseType.BaseType)
					foreach (PropertyInfo property in baseType.GetProperties(RemoteGameProperty._Flags))
					{
						MethodInfo getter = property.GetGetMethod(true);
						MethodInfo setter = property.GetSetMethod(true);
						// A property counts as abstract by its getter, or by its setter when it
						// has no getter.
						if (!(getter ?? setter).IsAbstract)
							continue;

						RemoteGameProperty remoteGameProperty;
						if (!_propertiesDictionary.TryGetValue(property, out remoteGameProperty))
							throw new RemoteGameException(baseType.FullName + "." + property.Name + " is not a synchronised property of the server.");

						Int32 index = RemoteGameProperty._properties.IndexOf(remoteGameProperty);
						_Implement(typeBuilder, getter, "_GetValue", index, property.PropertyType);
						_Implement(typeBuilder, setter, "_SetValue", index, property.PropertyType);
					}
			}
			finally
			{
				RemoteGameProperty._propertiesLock.ExitReadLock();
			}

			return typeBuilder.CreateType().GetConstructor(Type.EmptyTypes);
		}

		static void _Implement(TypeBuilder typeBuilder, MethodInfo accessor, String valueMethod, Int32 index, Type valueType)
		{
			if (accessor == null)
				return;

			Type[] parameterTypes = accessor.GetParameters().Select(parameter => parameter.ParameterType).ToArray();
			// Uses the accessor's name and attributes minus Abstract and NewSlot, so the method
			// takes the accessor's virtual slot; DefineMethodOverride then ties the two together.
			MethodBuilder method = typeBuilder.DefineMethod(accessor.Name, accessor.Attributes & ~(MethodAttributes.Abstract | MethodAttributes.NewSlot), accessor.ReturnType, parameterTypes);
			ILGenerator il = method.GetILGenerator();
			// The getter becomes _GetValue<T>(index) and the setter _SetValue<T>(index, value);
			// e.g. a Point property at index 3 gets a getter that calls _GetValue<Point>(3).
			il.Emit(OpCodes.Ldarg_0);
			il.Emit(OpCodes.Ldc_I4, index);
			if (parameterTypes.Length != 0)
				il.Emit(OpCodes.Ldarg_1);
			il.Emit(OpCodes.Call, typeof(RemoteGameComponent).GetMethod(valueMethod, BindingFlags.Instance | BindingFlags.NonPublic).MakeGenericMethod(valueType));
			il.Emit(OpCodes.Ret);
			typeBuilder.DefineMethodOverride(method, accessor);
		}
	}
}
