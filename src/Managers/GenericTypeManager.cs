using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using Melreza.Common.Data.Entities;
using Melreza.Common.Data.Models;
using Melreza.Common.Generic;
using Melreza.Common.Generic.Runtime;
using Melreza.WebStore.Data.Entities;

namespace Melreza.Common.Managers
{
	public class GenericTypeManager
	{
		public Dictionary<Type, TypeDescriptor> TypeDescriptors { get; private set; }
		public Dictionary<Type, EnumDescriptor> EnumDescriptors { get; private set; }

		private Dictionary<string, Guid> _GenericTypeCodes;
		private Dictionary<string, Guid> _GenericAttributeCodes;

		private Guid _storeId;

		private static Dictionary<Guid, GenericTypeManager> _managers = new Dictionary<Guid, GenericTypeManager>();

		/// <summary>
		/// The dictionary is shared, so the lookup and the Add of a new store's manager run under
		/// its lock: concurrent first calls for one store get the same manager.
		/// </summary>
		public static GenericTypeManager GetInstance(Guid storeId)
		{
			GenericTypeManager manager = null;
			lock (_managers)
			{
				if (!Managers.TryGetValue(storeId, out manager))
				{
					manager = new GenericTypeManager(storeId);
					Managers.Add(storeId, manager);
				}
			}
			return manager;
		}

		public static IEnumerable<GenericTypeManager> GetInstances()
		{
			return Managers.Values;
		}

		private static Dictionary<Guid, GenericTypeManager> Managers { get { return _managers; } }

		/// <summary>
		/// A manager is built eagerly for every store in the database when the class is first used.
		/// Stores created later are built by GetInstance.
		/// </summary>
		static GenericTypeManager()
		{
			using (var ent = new WebStoreEntities())
			{
				var stores = ent.Stores.Select(s => s.StoreId);

				foreach (var store in stores)
				{
					_managers.Add(store, new GenericTypeManager(store));
				}
			}
		}

		private GenericTypeManager(Guid storeId)
		{
			TypeDescriptors = new Dictionary<Type, TypeDescriptor>();
			EnumDescriptors=new Dictionary<Type, EnumDescriptor>();
			_storeId = storeId;
			using (var entities = new GenericEntities())
			{
				var genericTypes = StoreTypes(entities);
				// ToDictionary throws on a duplicate Code, so codes must be unique across the base
				// types and this store's types together.
				_GenericTypeCodes = genericTypes.ToDictionary(gt=>gt.Code,gt=>gt.GenericTypeId);
				// Attribute codes are keyed by code alone, not by type, so two types may not share
				// an attribute code.
				_GenericAttributeCodes = entities.GenericAttributes.Where(ga=>genericTypes.Contains(ga.GenericType))
					.ToDictionary(ga=>ga.Code,ga=>ga.GenericAttributeId);
			}
		}

		/// <summary>
		/// The generic types this store sees: the base types and its own.
		/// </summary>
		private IQueryable<GenericType> StoreTypes(GenericEntities entities)
		{
			return entities.GenericTypes.Where(gt => gt.IsBaseType || gt.StoreId == _storeId);
		}

		/// <summary>
		/// Registers a new Enum <see cref="System.Enum"/> in the GenericTypes Store. The enum will be available with the specified code.
		/// </summary>
		public void RegisterEnum<T>()
		{
			RegisterEnum(typeof(T));
		}

		/// <summary>
		/// Registers a new Enum <see cref="System.Enum"/> in the GenericTypes Store. The enum will be available with the specified code.
		/// </summary>
		public void RegisterEnum(Type t)
		{
			if (!t.IsEnum)
				throw new Exception("T must be an enumerated type");
			using (var entities = new GenericEntities())
			{
				var enumDescriptor = new EnumDescriptor(t);
				// Add throws if the enum is already registered on this manager, so each enum may
				// be registered once per store.
				EnumDescriptors.Add(t, enumDescriptor);
				// The existence check matches on Code among the base types and this store's types,
				// the ones the constructor caches: another store's enum is written again for this one.
				var exists = StoreTypes(entities).Count(gt => gt.Code == enumDescriptor.Code);
				if (exists == 0)
				{
					WriteEnum(enumDescriptor, entities);
				}
				entities.SaveChanges();
			}
		}

		/// <summary>
		/// Register a new <see cref="GenericObject"/> type : register all relevant metadatas in the 
		/// datastore. Caution : the types metadatas are cached in memory, so it SHOULD NOT CHANGE
		/// at runtime.
		/// </summary>
		public void RegisterType<T>() where T : GenericObject
		{
			RegisterType(typeof(T));
		}

		/// <summary>
		/// Register a new <see cref="GenericObject"/> type : register all relevant metadatas in the 
		/// datastore. Caution : the types metadatas are cached in memory, so it SHOULD NOT CHANGE
		/// at runtime.
		/// </summary>
		public void RegisterType(Type t)
		{
			using (var entities = new GenericEntities())
			{
				var typeDescriptor = new TypeDescriptor(t);
				// The in-memory descriptor is cached even when the database row already exists.
				// Registering the same type twice throws on Add.
				TypeDescriptors.Add(t, typeDescriptor);
				var exists = StoreTypes(entities).Count(gt => gt.Code == typeDescriptor.Code);
				if (exists == 0)
				{
					WriteType(typeDescriptor, entities);
				}
				entities.SaveChanges();
			}
		}

		public void UnregisterType<TType>()
		{
			UnregisterType(typeof(TType));
		}

		public void UnregisterType(Type t)
		{
			// This removes only the in-memory descriptor. The database rows and cached codes stay.
			TypeDescriptors.Remove(t);
		}

		private void WriteType(TypeDescriptor typeDescriptor, GenericEntities entities)
		{
			var gt = new GenericType();
			gt.GenericTypeId = Guid.NewGuid();
			gt.Code = typeDescriptor.Code;
			gt.IsEnum = false;
			gt.IsBaseType = typeDescriptor.GenericTypeAttribute.BaseType;
			gt.StoreId = _storeId;
			entities.GenericTypes.AddObject(gt);
			foreach (var attributeDescriptor in typeDescriptor.Attributes)
			{
				var ga = new GenericAttribute()
				{
					Code = attributeDescriptor.Code,
					IsCollection = attributeDescriptor.IsCollection,
					IsRequired = attributeDescriptor.IsRequired,
					Order = attributeDescriptor.Order,
					MinItemsInCollection = attributeDescriptor.MinItemsInCollection,
					MaxItemsInCollection = attributeDescriptor.MaxItemsInCollection,
					AttributeType = StoreTypes(entities).Single(t => t.Code == attributeDescriptor.AttributeTypeCode),
					GenericAttributeId = Guid.NewGuid(),
					GenericTypeId = gt.GenericTypeId
				};
				entities.GenericAttributes.AddObject(ga);
				// Codes are added to the cache before SaveChanges runs. If the save fails, the
				// cache still holds ids that are not in the database.
				_GenericAttributeCodes.Add(ga.Code, ga.GenericAttributeId);
			}
			_GenericTypeCodes.Add(gt.Code, gt.GenericTypeId);

		}


		private void WriteEnum(EnumDescriptor enumDescriptor, GenericEntities entities)
		{
			var gt = new GenericType();
			gt.GenericTypeId = Guid.NewGuid();
			gt.IsEnum = true;
			gt.IsBaseType = false;
			gt.Code = enumDescriptor.Code;
			gt.StoreId = _storeId;
			entities.GenericTypes.AddObject(gt);
			_GenericTypeCodes.Add(gt.Code, gt.GenericTypeId);

			var enumValues = from ev in Enum.GetValues(enumDescriptor.EnumType).Cast<object>() select Convert.ToInt64(ev);
			foreach (var enumItem in enumValues)
			{
				var gev = new GenericEnumValue
				{
					Code = Enum.GetName(enumDescriptor.EnumType, enumItem),
					Value = enumItem,
					GenericEnumValueId = Guid.NewGuid(),
					GenericTypeId = gt.GenericTypeId
				};
				entities.GenericEnumValues.AddObject(gev);
			}
		}

		private void UpdateAttribute(GenericEntities entities, GenericTypeInstance gti, AttributeDescriptor attributeDescriptor, GenericObject genericObject, bool update, object value)
		{
			IEnumerable values;
			// Required attributes are checked before any deletion, so a rejected update leaves the
			// stored rows untouched.
			if (value == null && attributeDescriptor.IsRequired)
				throw new Exception(String.Format("Requiered property {0} is null.", attributeDescriptor.PropertyInfo.Name));

			if (update)
			{
				//currently : delete all instances for the attribute
				foreach (var av in (from av in entities.GenericAttributeValues
														where av.GenericAttribute.Code == attributeDescriptor.Code &&
													av.GenericTypeInstanceId == gti.GenericTypeInstanceId
														select av).ToList())
				{
					entities.GenericAttributeValues.DeleteObject(av);
				}
			}
			// A null collection has no items.
			if (attributeDescriptor.IsCollection)
				values = (IEnumerable)value ?? new List<object>();
			else
			{
				// A scalar is wrapped in a one-item list so scalars and collections share one
				// loop. A null scalar still produces one value row with every typed column null.
				values = new List<object>() { value };
			}
			// itemIdx is 1-based: after the first item it is 1, so it counts the items seen so
			// far.
			var itemIdx = 0;
			foreach (var item in values)
			{
				itemIdx++;
				TypeDescriptor refTypeDescriptor = null;
				EnumDescriptor enumDescriptor = null;
				var gav = new GenericAttributeValue()
				{
					GenericAttributeId = _GenericAttributeCodes[attributeDescriptor.Code],
					GenericAttributeValueId = Guid.NewGuid(),
					GenericTypeInstanceId = gti.GenericTypeInstanceId
				};

				if (attributeDescriptor.IsExternalId)
				{
					// For an external id this assignment comes first, then the switch may set the
					// typed column as well.
					gav.UniqueIdentifierValue = (Guid?)item;
				}

				var attributeTypeCode = attributeDescriptor.AttributeTypeCode.ToLower();
				switch (attributeTypeCode)
				{
					case "decimal":
						gav.DecimalValue = (decimal?)item;
						break;
					case "boolean":
						gav.BitValue = (bool?)item;
						break;
					case "int":
						gav.IntValue = (int?)item;
						break;
					case "datetime":
						gav.DateTimeValue = (DateTime?)item;
						break;
					case "string":
						gav.StringValue = (string)item;
						break;
					case "guid":
						gav.UniqueIdentifierValue = (Guid?)item;
						break;
					default:
						// FirstOrDefault on a dictionary returns a default KeyValuePair when
						// nothing matches, so .Value is null rather than an exception. The enum
						// lookup below relies on this.
						refTypeDescriptor = TypeDescriptors.Where(td => td.Value.Code.ToLower() == attributeTypeCode)
									.FirstOrDefault().Value;

						if (refTypeDescriptor == null)
						{
							enumDescriptor = EnumDescriptors.Where(ed => ed.Value.Code.ToLower() == attributeTypeCode)
										.FirstOrDefault().Value;
							if (enumDescriptor == null)
							{
								throw new Exception(String.Format("Cannot resolve the {0} AttributeTypeCode.", attributeTypeCode));
							}
							// _GenericTypeCodes stores codes with their original casing.
							var genericTypeId = _GenericTypeCodes[attributeDescriptor.AttributeTypeCode];
							// Enum values are widened to long, whatever their underlying type, to
							// match the stored GenericEnumValue.Value.
							var evalue = Convert.ToInt64(item);
							// Single() throws when the value is not a member of the registered
							// enum, for example a flags combination such as 3 when only 1 and 2
							// were written.
							gav.GenericEnumValueIdValue = (from gev in entities.GenericEnumValues
																						where gev.GenericTypeId == genericTypeId &&
																						gev.Value == evalue
																						select gev.GenericEnumValueId).Single();
						}
						else
						{
							var genericTypeId = _GenericTypeCodes[attributeDescriptor.AttributeTypeCode];
							// The referenced object must already have an Id. It is not added here,
							// only linked by that Id; a null reference is stored without an Id.
							gav.GenericTypeInstanceIdValue = item == null ? (Guid?)null : ((GenericObject)item).Id;
							if (item != null && ((GenericObject)item).Id == Guid.Empty)
							{
								throw new Exception("Invalid GenericObject Id : can't be null or empty");
							}
						}
						break;
				}

				// Every value row is written with the invariant-culture LCID, whatever the current
				// thread culture is.
				gav.CultureId = System.Globalization.CultureInfo.InvariantCulture.LCID;
				entities.GenericAttributeValues.AddObject(gav);
			}
			//Check length validity, once itemIdx counts all the items; an unset maximum is 0, no limit
			if ((attributeDescriptor.MinItemsInCollection.HasValue && attributeDescriptor.MinItemsInCollection>itemIdx)
				|| (attributeDescriptor.MaxItemsInCollection > 0 && attributeDescriptor.MaxItemsInCollection<itemIdx))
			{
				throw new Exception(String.Format("Invalid number of items in collection {0}",attributeDescriptor.PropertyInfo.Name));
			}
		}

		public void Update(GenericObject genericObject, string PropertyName, object PropertyValue)
		{
			// The type must be registered, and PropertyName must match exactly one mapped
			// property.
			var attributeDescriptor = TypeDescriptors[genericObject.GetType()].Attributes.Single(a => a.PropertyInfo.Name == PropertyName);
			using (var entities = new GenericEntities())
			{
				// The instance must already exist, or Single() throws.
				var gti = entities.GenericTypeInstances.Single(g => g.GenericTypeInstanceId == genericObject.Id);
				UpdateAttribute(entities, gti, attributeDescriptor, genericObject, true, PropertyValue);
				gti.LastModificationDate = DateTime.Now;
				entities.SaveChanges();
			}
		}

		public void Delete(GenericObject genericObject)
		{
			using (var entities = new GenericEntities())
			{
				var gti = entities.GenericTypeInstances.Include("AttributeValues").Single(g => g.GenericTypeInstanceId == genericObject.Id);
				// ToList copies the values first so deleting them does not modify the collection
				// being enumerated.
				foreach (var gav in gti.AttributeValues.ToList())
				{
					entities.GenericAttributeValues.DeleteObject(gav);
				}
				entities.GenericTypeInstances.DeleteObject(gti);
				entities.SaveChanges();
			}
		}

		public Guid Add(GenericObject genericObject)
		{
			using (var entities = new GenericEntities())
			{
				var gti = new GenericTypeInstance();
				// An empty Id gets a new Guid. Otherwise the caller's Id is kept, and a duplicate
				// will fail at SaveChanges.
				if (genericObject.Id == Guid.Empty)
					gti.GenericTypeInstanceId = Guid.NewGuid();
				else
				{
					gti.GenericTypeInstanceId = genericObject.Id;
				}
				gti.CreationDate = DateTime.Now;
				gti.LastModificationDate = DateTime.Now;
				// A fresh descriptor is built from the runtime type, so Add does not require
				// RegisterType. The type code must still be in _GenericTypeCodes.
				var typeDescriptor = new TypeDescriptor(genericObject.GetType());
				//find the relevant GenericType according to the type of genericObject, i.e. its fullname
				gti.GenericTypeId = _GenericTypeCodes[typeDescriptor.Code];
				foreach (var attributeDescriptor in typeDescriptor.Attributes)
				{
					var value = attributeDescriptor.PropertyInfo.GetValue(genericObject, new object[] { });

					UpdateAttribute(entities, gti, attributeDescriptor, genericObject, false, value);
				}
				entities.GenericTypeInstances.AddObject(gti);
				entities.SaveChanges();
				return gti.GenericTypeInstanceId;
			}
		}

		/// <summary>
		/// Gets a query over the instances of type <typeparamref name="TType"/>.
		/// </summary>
		public GenericQuery<TType> GetInstances<TType>() where TType : GenericObject
		{
			var provider = new GenericQueryProvider(typeof(TType),_storeId);
			return new GenericQuery<TType>(provider);
		}

		public GenericQuery GetInstances(Type genericType)
		{
			// Only direct subclasses pass this check. A type that derives from GenericObject
			// through another class is rejected.
			if (genericType.BaseType != typeof(GenericObject))
				throw new ArgumentException("genericType must inherit GenericObject");
			var provider = new GenericQueryProvider(genericType,_storeId);
			return new GenericQuery(provider, genericType);
		}
	}
}
