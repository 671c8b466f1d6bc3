using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Globalization;
using System.Linq;
using Melreza.Common.Data.Entities;
using System.Diagnostics;

namespace Melreza.Common.Data.Models
{

    #region copy of http://archive.msdn.microsoft.com/SelfTrackingEntities/Release/ProjectReleases.aspx?ReleaseId=4433 + patch
    public static class SelfTrackingEntitiesContextExtensions
    {
        /// <summary>
        /// Used to apply changes from Self-Tracking Entities to the ObjectContext.  This method is required because the disconnected
        /// entitities no longer have links to the ObjectContext and do not know what their original values were.
        /// 
        /// ApplyChanges operates by creating a set of all the changed entities in the graph, and attaching that to the context.
        /// Once attached, the ObjectContext will be in the state before changes were applied to the entities.
        /// 
        /// After the context is in this state, it is possible to finally apply the changed state back to the ObjectContext
        /// </summary>
        /// <param name="objectSet">Context entity set to which to apply changes</param>
        /// <param name="entity">Entity, graph or collection to apply changes from</param>
        [DebuggerStepThrough]
        public static void ApplyChanges<TEntity>(this ObjectSet<TEntity> objectSet, TEntity entity)
            where TEntity : class, IObjectWithChangeTracker
        {
            if (objectSet == null)
            {
                throw new ArgumentNullException("objectSet");
            }
            ApplyChanges(objectSet.Context, objectSet.EntitySet.EntityContainer.Name + "." + objectSet.EntitySet.Name, entity);
        }
        /// <summary>
        /// Used to apply changes from Self-Tracking Entities to the ObjectContext.  This method is required because the disconnected
        /// entitities no longer have links to the ObjectContext and do not know what their original values were.
        /// 
        /// ApplyChanges operates by creating a set of all the changed entities in the graph, and attaching that to the context.
        /// Once attached, the ObjectContext will be in the state before changes were applied to the entities.
        /// 
        /// After the context is in this state, it is possible to finally apply the changed state back to the ObjectContext
        /// </summary>
        public static void ApplyChanges<TEntity>(this ObjectContext context, string entitySetName, TEntity entity)
            where TEntity : IObjectWithChangeTracker
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            if (String.IsNullOrEmpty(entitySetName))
            {
                throw new ArgumentException("String parameter cannot be null or empty.", "entitySetName");
            }
            if (entity == null)
            {
                throw new ArgumentNullException("entity");
            }

            // The saved value is the lazy-loading flag despite the variable name; it is turned off
            // for the whole run and restored in the finally block even when a step throws.
            bool previousAutoDetectChangesSetting = context.ContextOptions.LazyLoadingEnabled;

            try
            {
                // With lazy loading off, enumerating a related end only sees entities already in
                // the graph, so walking references never triggers a database query mid-apply.
                context.ContextOptions.LazyLoadingEnabled = false;

                // Every reachable entity must be in the context before any state is changed,
                // because later steps look up state entries and keys for related entities.
                var entityIndex = AddHelper.AddAllEntities(context, entitySetName, entity);

                // Captured after attaching, when every independent-association link in the graph
                // is still Unchanged; entries are removed as later steps settle them, and whatever
                // remains is re-applied at the end.
                var allRelationships = new RelationshipSet(context, entityIndex.AllEntities);

                // Handle deleted entities
                foreach (var stateEntity in entityIndex.AllEntities.Where(x => x.ChangeTracker.State == ObjectState.Deleted))
                {
                    HandleDeletedEntity(context, entityIndex, allRelationships, stateEntity);
                }
                // Handle added modified and unchanged entities
                foreach (var stateEntity in entityIndex.AllEntities.Where(x => x.ChangeTracker.State != ObjectState.Deleted))
                {
                    HandleEntity(context, entityIndex, allRelationships, stateEntity);
                }

                // Handle independent associations
                foreach (var stateEntity in entityIndex.AllEntities)
                {
                    var objectStateEntry = context.ObjectStateManager.GetObjectStateEntry(stateEntity);
                    var type = GetCSpaceEntityType(context.MetadataWorkspace, stateEntity.GetType());
                    foreach (var navProp in type.NavigationProperties)
                    {
                        var relatedEnd = objectStateEntry.GetRelatedEnd(navProp.Name);

                        if (!((AssociationType)relatedEnd.RelationshipSet.ElementType).IsForeignKey)
                        {
                            ApplyChangesToIndependentAssociation(context, stateEntity, objectStateEntry, navProp, relatedEnd, allRelationships);
                        }
                    }
                }

                // Correct Relationship states
                foreach (var relationship in allRelationships)
                {
                    context.ObjectStateManager.ChangeRelationshipState(
                        relationship.End0, relationship.End1, relationship.AssociationSet.ElementType.FullName, relationship.AssociationEndMembers[1].Name, relationship.State);
                }
            }
            finally
            {
                context.ContextOptions.LazyLoadingEnabled = previousAutoDetectChangesSetting;
            }
        }

        /// <summary>
        /// Updates an object context to match the state of an independent association in an 
        /// entity that has been modified or deleted.
        /// </summary>
        /// <param name="context">
        /// The object context to be updated.
        /// </param>
        /// <param name="changedEntity">
        /// Entity with change tracker that is being tracked by the object context.
        /// </param>
        /// <param name="entry">
        /// The <see cref="ObjectStateEntry" /> entry that describes the entity being tracked.
        /// </param>
        /// <param name="navProp">
        /// The <see cref="NavigationProperty" /> that describes the relationship being checked for changes.
        /// </param>
        /// <param name="relatedEnd">
        /// The <see cref="RelatedEnd" /> that represents the principal end of this independent association.
        /// </param>
        /// <param name="allRelationships">Container that accumulates relationships for a batch update</param>
        private static void ApplyChangesToIndependentAssociation(ObjectContext context, IObjectWithChangeTracker changedEntity, ObjectStateEntry entry, NavigationProperty navProp, IRelatedEnd relatedEnd, RelationshipSet allRelationships)
        {
            ObjectChangeTracker changeTracker = changedEntity.ChangeTracker;

            // For an added entity every current link is new, so each one is marked Added and
            // dropped from the batch set.
            if (changeTracker.State == ObjectState.Added)
            {
                foreach (var end in relatedEnd)
                {
                    var relationshipEntry = context.ObjectStateManager.ChangeRelationshipState(changedEntity, end, navProp.Name, EntityState.Added);
                    allRelationships.Remove(relationshipEntry);
                }
            }
            else
            {
                // Handle modified independent associations
                if (navProp.ToEndMember.RelationshipMultiplicity == RelationshipMultiplicity.Many)
                {
                    ObjectList objList;
                    if (changeTracker.ObjectsRemovedFromCollectionProperties.TryGetValue(navProp.Name, out objList))
                    {
                        foreach (var removedEntity in objList)
                        {
                            var relationshipEntry = context.ObjectStateManager.ChangeRelationshipState(changedEntity, removedEntity, navProp.Name, EntityState.Deleted);
                            allRelationships.Remove(relationshipEntry);
                        }
                    }

                    if (changeTracker.ObjectsAddedToCollectionProperties.TryGetValue(navProp.Name, out objList))
                    {
                        foreach (var addedEntity in objList)
                        {
                            var relationshipEntry = context.ObjectStateManager.ChangeRelationshipState(changedEntity, addedEntity, navProp.Name, EntityState.Added);
                            allRelationships.Remove(relationshipEntry);
                        }
                    }
                }
                else
                {
                    // Handle single valued navigation property
                    object originalRelatedValue;
                    // A single-valued reference counts as changed only when its old value was
                    // recorded; then the old link is deleted and the current one, if any, added.
                    if (changeTracker.OriginalValues.TryGetValue(navProp.Name, out originalRelatedValue))
                    {
                        if (originalRelatedValue != null)
                        {
                            var relationshipEntry = context.ObjectStateManager.ChangeRelationshipState(entry.Entity, originalRelatedValue, navProp.Name, EntityState.Deleted);
                            allRelationships.Remove(relationshipEntry);
                        }

                        // we know there can be only one item, but can't just do .Single() since this involves
                        // deferred loading for some RelatedEnd implementations
                        object currentRelatedValue = null;
                        foreach (var currentRelated in relatedEnd)
                        {
                            currentRelatedValue = currentRelated;
                            break;
                        }
                        if (currentRelatedValue != null)
                        {
                            var relationshipEntry = context.ObjectStateManager.ChangeRelationshipState(changedEntity, currentRelatedValue, navProp.Name, EntityState.Added);
                            allRelationships.Remove(relationshipEntry);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles the case where a reference has changed.  Each type of EntityReference
        /// must be handled differently because all the information needed to update the relationship is stored in different places.
        /// </summary>
        private static void HandleRelationshipKeys(ObjectContext context, EntityIndex entityIndex, RelationshipSet allRelationships, IObjectWithChangeTracker entity)
        {
            ObjectChangeTracker changeTracker = entity.ChangeTracker;

            // Added entities are skipped because they have no stored references to restore; only
            // entities that exist in the store carry saved keys.
            if (changeTracker.State == ObjectState.Unchanged
                || changeTracker.State == ObjectState.Modified
                || changeTracker.State == ObjectState.Deleted)
            {
                // NOTE: We don't check that all of the values are correct because the results don't materially change our operations.
                // If the objects don't really exist, it will just not work.
                var stateEntry = context.ObjectStateManager.GetObjectStateEntry(entity);
                var csEntity = GetCSpaceEntityType(context.MetadataWorkspace, entity.GetType());
                RelationshipManager manager = context.ObjectStateManager.GetRelationshipManager(entity);

                foreach (var navPropReference in EnumerateSaveReferences(manager))
                {
                    var associationSet = (AssociationSet)navPropReference.RelationshipSet;
                    var fromEnd = associationSet.AssociationSetEnds[navPropReference.SourceRoleName].CorrespondingAssociationEndMember;
                    var toEnd = associationSet.AssociationSetEnds[navPropReference.TargetRoleName].CorrespondingAssociationEndMember;

                    // Find the navigation property that describes this relationship.  If it does not exist, it is a foreign key relationship.
                    // Foreign Key references (with >= EF4 StoreGeneratedPattern="Identity") may exist on the CSpace entity, so get them when needed.
                    var navigationProperty = csEntity.NavigationProperties.SingleOrDefault(x => ReferenceEquals(x.RelationshipType, associationSet.ElementType)
                        && ReferenceEquals(x.FromEndMember, fromEnd)
                        && ReferenceEquals(x.ToEndMember, toEnd));

                    // Keys may be in original values, so check there as well
                    var savedEntityReferenceKey = GetSavedReferenceKey(entityIndex, navPropReference, entity, navigationProperty, changeTracker.ExtendedProperties);
                    object navPropReferenceValue = null;
                    EntityKey originalEntityKey = null;

                    var hasNavPropValue = navigationProperty != null && changeTracker.OriginalValues != null && changeTracker.OriginalValues.TryGetValue(navigationProperty.Name, out navPropReferenceValue);

                    if (changeTracker.OriginalValues != null)
                    {
                        // The original key is read only when no original navigation value was
                        // recorded, because a recorded value already identifies the old related
                        // entity.
                        if ((!hasNavPropValue || navPropReferenceValue == null)
                            || (navPropReferenceValue == null))
                        {
                            // NOT sure this is necessary.  I think it may be impossible to have a valid set of navigation properties and the OriginalValues contains null.
                            originalEntityKey = GetSavedReferenceKey(entityIndex, navPropReference, entity, navigationProperty, changeTracker.OriginalValues);
                        }
                    }

                    if (savedEntityReferenceKey != null)
                    {
                        ObjectStateEntry objectStateEntry;
                        // When the saved reference points at an entity that is being deleted, the
                        // key is moved into the original values and the reference cleared, so the
                        // link is treated as an old one to delete.
                        if (context.ObjectStateManager.TryGetObjectStateEntry(savedEntityReferenceKey, out objectStateEntry)
                            && objectStateEntry.Entity != null
                            && objectStateEntry.State == EntityState.Deleted)
                        {
                            navPropReference.EntityKey = null;
                            MoveSavedReferenceKey(navPropReference, entity, navigationProperty, changeTracker.ExtendedProperties, changeTracker.OriginalValues);
                            originalEntityKey = savedEntityReferenceKey;
                        }
                        else
                        {
                            // A saved key with no original key means the link already existed, so
                            // it is Unchanged; with an original key it is a new link and is Added.
                            CreateRelationship(context, navPropReference, stateEntry.EntityKey, savedEntityReferenceKey, originalEntityKey == null ? EntityState.Unchanged : EntityState.Added);
                        }
                    }
                    else
                    {
                        // NOTE: I want to use the current entity key, but need to use original key, because the current key will be loaded first and effect original values
                        // might check and load the value myself, before doing so.
                        savedEntityReferenceKey = navPropReference.GetCurrentEntityKey(context);
                    }

                    if (originalEntityKey != null)
                    {
                        ObjectStateEntry originalObjectState = null;
                        ObjectStateEntry relationshipEntry = null;

                        if (context.ObjectStateManager.TryGetObjectStateEntry(originalEntityKey, out originalObjectState)
                            && originalObjectState.Entity != null && originalObjectState.State == EntityState.Deleted)
                        {
                            // Against a deleted target the old link is only queued as Deleted; the
                            // final pass applies it after both entities are settled.
                            allRelationships.Add(navPropReference, stateEntry.Entity, originalObjectState.Entity, EntityState.Deleted);
                        }
                        else
                        {
                            // Detach current relationship, and restore after deleted was handled.  Not doing this creates an issue for all relationships
                            //      One-To-Many: Delete causes trigger null constraint issue, so must be done first
                            //      Many-To-Many: Delete causes relationship to be deleted, so must be added back
                            var relationshipState = DetachRelationship(context, navPropReference, stateEntry, savedEntityReferenceKey);
                            // Detached means no counterpart relationship was found;
                            // CreateRelationship treats that state as nothing to restore.
                            var foreignKeyRelationshipState = EntityState.Detached;
                            EntityReference foreignKeyEntityReference = null;
                            EntityKey foreignKeyCurrentEntityKey = null;
                            // Only when this side is not a collection end can the old target hold
                            // a single reference back here that needs detaching as well.
                            if (originalObjectState != null && originalObjectState.Entity != null
                                && originalObjectState.RelationshipManager != null && associationSet.AssociationSetEnds[fromEnd.Name].CorrespondingAssociationEndMember.RelationshipMultiplicity != RelationshipMultiplicity.Many)
                            {
                                foreignKeyEntityReference = originalObjectState.RelationshipManager.GetRelatedEnd(navPropReference.RelationshipName, navPropReference.SourceRoleName) as EntityReference;
                                foreignKeyCurrentEntityKey = foreignKeyEntityReference.GetCurrentEntityKey(context);
                                if (foreignKeyCurrentEntityKey != null)
                                {
                                    foreignKeyRelationshipState = DetachRelationship(context, foreignKeyEntityReference, originalObjectState, foreignKeyCurrentEntityKey);
                                }
                            }

                            // NOTE: currently cannot restore foreign key when it is a single or zero-to-one, because the AttachTo recreates the entity losing existing references.
                            relationshipEntry = CreateRelationship(context, navPropReference, stateEntry.EntityKey, originalEntityKey, EntityState.Deleted);
                            // Restore original state
                            CreateRelationship(context, navPropReference, stateEntry.EntityKey, savedEntityReferenceKey, relationshipState);

                            if (foreignKeyCurrentEntityKey != null)
                            {
                                CreateRelationship(context, foreignKeyEntityReference, originalObjectState.EntityKey, foreignKeyCurrentEntityKey, foreignKeyRelationshipState);
                            }
                        }

                        // Null whenever the deleted target path ran, since no entry was created
                        // there.
                        if (relationshipEntry != null)
                        {
                            allRelationships.Remove(relationshipEntry);
                        }
                    }
                    else
                    {
                        // With no key at all but a recorded old navigation value, the link is
                        // re-added only from the dependent side of a referential constraint.
                        if (savedEntityReferenceKey == null && navPropReferenceValue != null)
                        {
                            if (IsDependentEndOfReferentialConstraint(navPropReference))
                            {
                                context.ObjectStateManager.ChangeRelationshipState(stateEntry.Entity, navPropReferenceValue, navPropReference.RelationshipName, navPropReference.TargetRoleName, EntityState.Added);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Points the reference at toKey and returns the relationship entry between the two keys,
        /// settled to the given state; returns null and does nothing when state is Detached.
        /// </summary>
        private static ObjectStateEntry CreateRelationship(ObjectContext context, EntityReference entityReference, EntityKey fromKey, EntityKey toKey, EntityState state)
        {
            if (state != EntityState.Detached)
            {
                var associationSet = (AssociationSet)entityReference.RelationshipSet;
                var fromEnd = associationSet.AssociationSetEnds[entityReference.SourceRoleName].CorrespondingAssociationEndMember;
                var toEnd = associationSet.AssociationSetEnds[entityReference.TargetRoleName].CorrespondingAssociationEndMember;

                // A temporary key must be linked through the tracked entity, otherwise the referenced record
                // could be inserted before the record it is referenced by.
                if (toKey.IsTemporary)
                {
                    entityReference.EntityKey = null;
                    ObjectStateEntry objectStateEntry2;
                    context.ObjectStateManager.TryGetObjectStateEntry(toKey, out objectStateEntry2);
                    ((IRelatedEnd)entityReference).Add(objectStateEntry2.Entity);
                }
                else
                {
                    entityReference.EntityKey = toKey;
                }

                ObjectStateEntry objectStateEntry;
                // The result is not checked; objectStateEntry is assumed to exist once the
                // reference has been set.
                TryGetObjectStateEntry(context, fromKey, toKey, associationSet, fromEnd, toEnd, out objectStateEntry);

                // Added needs no case: setting the reference already leaves a new entry in Added
                // state.
                switch (state)
                {
                    case EntityState.Unchanged:
                        objectStateEntry.AcceptChanges();
                        break;
                    case EntityState.Deleted:
                        // Make sure that the ObjectStateEntry is marked as Unchanged and not Deleted as
                        // we need this ObjectStateEntry to get through the next SaveChanges without throwing!
                        objectStateEntry.AcceptChanges();
                        entityReference.EntityKey = null;
                        break;
                }
                return objectStateEntry;
            }
            return null;
        }

        /// <summary>
        /// Returns the state of the relationship entry between the two keys, or Detached when toKey
        /// is null or no such entry exists, and clears the reference so it can be re-pointed later.
        /// </summary>
        private static EntityState DetachRelationship(ObjectContext context, EntityReference entityReference, ObjectStateEntry fromEntry, EntityKey toKey)
        {
            var relationshipState = EntityState.Detached;

            if (toKey != null)
            {
                var associationSet = (AssociationSet)entityReference.RelationshipSet;
                var fromEnd = associationSet.AssociationSetEnds[entityReference.SourceRoleName].CorrespondingAssociationEndMember;
                var toEnd = associationSet.AssociationSetEnds[entityReference.TargetRoleName].CorrespondingAssociationEndMember;
                ObjectStateEntry objectStateEntry = null;

                if (TryGetObjectStateEntry(context, fromEntry.EntityKey, toKey, associationSet, fromEnd, toEnd, out objectStateEntry))
                {
                    relationshipState = objectStateEntry.State;

                    entityReference.EntityKey = null;

                    if (objectStateEntry.State == EntityState.Deleted)
                    {
                        // Make sure that the ObjectStateEntry is marked as Unchanged and not Deleted as
                        // we need this ObjectStateEntry to get through the next SaveChanges without throwing!
                        objectStateEntry.AcceptChanges();
                    }
                }
            }

            return relationshipState;
        }

        /// <summary>
        /// Builds the dictionary key under which one key member of a reference is stored, e.g.
        /// "Customer.Id" with a navigation property, or "Navigate(Model.Assoc.Customer).Id" without
        /// one.
        /// </summary>
        private static string CreateReferenceKeyLookup(string keyMemberName, EntityReference reference, NavigationProperty navigationProperty)
        {
            if (navigationProperty != null)
                return String.Format(CultureInfo.InvariantCulture, "{0}.{1}", navigationProperty.Name, keyMemberName);
            return String.Format(CultureInfo.InvariantCulture, "Navigate({0}.{1}).{2}", reference.RelationshipSet.ElementType.FullName, reference.TargetRoleName, keyMemberName);
        }


        /// <summary>
        /// Returns null when no key member is stored, throws when only some are, and otherwise
        /// builds the key and maps it to the entity's tracked key if it was temporary.
        /// </summary>
        private static EntityKey GetSavedReferenceKey(EntityIndex entityIndex, EntityReference reference, object entity, NavigationProperty navigationProperty, IDictionary<string, object> values)
        {
            var set = ((AssociationSet)reference.RelationshipSet).AssociationSetEnds[reference.TargetRoleName].EntitySet;
            var keys = new List<EntityKeyMember>(1);

            // The flag names are inverted: hasAllKeyValues stays true only when nothing was found,
            // and hasAnyKeyValues turns true when a member is missing.
            var hasAllKeyValues = true;
            var hasAnyKeyValues = false;
            foreach (var keyMember in set.ElementType.KeyMembers)
            {
                var queryKeyName = CreateReferenceKeyLookup(keyMember.Name, reference, navigationProperty);
                object queryKeyValue;
                if (values.TryGetValue(queryKeyName, out queryKeyValue))
                {
                    keys.Add(new EntityKeyMember(keyMember.Name, queryKeyValue));
                    hasAllKeyValues = false;
                }
                else
                {
                    hasAnyKeyValues = true;
                }
            }
            if (hasAllKeyValues)
            {
                return null;
            }
            if (hasAnyKeyValues)
            {
                throw new InvalidOperationException(String.Format(CultureInfo.CurrentCulture, "The OriginalValues or ExtendedProperties collections on the type '{0}' contained only a partial key to satisfy the relationship '{1}' targeting the role '{2}'", new object[] { entity.GetType().FullName, reference.RelationshipName, reference.TargetRoleName }));
            }
            // convert temp to dynamic
            return entityIndex.ConvertEntityKey(new EntityKey(reference.GetEntitySetName(), keys));
        }

        /// <summary>
        /// Moves every key member of the reference from sourceValues to targetValues, overwriting
        /// existing entries; throws if any member is missing from the source.
        /// </summary>
        private static void MoveSavedReferenceKey(EntityReference reference, object entity, NavigationProperty navigationProperty, IDictionary<string, object> sourceValues, IDictionary<string, object> targetValues)
        {
            var set = ((AssociationSet)reference.RelationshipSet).AssociationSetEnds[reference.TargetRoleName].EntitySet;
            var hasAnyKeyValues = false;
            foreach (var keyMember in set.ElementType.KeyMembers)
            {
                var queryKeyName = CreateReferenceKeyLookup(keyMember.Name, reference, navigationProperty);
                object queryKeyValue;
                if (sourceValues.TryGetValue(queryKeyName, out queryKeyValue))
                {
                    if (targetValues.ContainsKey(queryKeyName))
                    {
                        targetValues[queryKeyName] = queryKeyValue;
                    }
                    else
                    {
                        targetValues.Add(queryKeyName, queryKeyValue);
                    }
                    sourceValues.Remove(queryKeyName);
                }
                else
                {
                    hasAnyKeyValues = true;
                }
            }
            if (hasAnyKeyValues)
            {
                throw new InvalidOperationException(String.Format(CultureInfo.CurrentCulture, " The OriginalValues or ExtendedProperties collections on the type '{0}' contained only a partial key to satisfy the relationship '{1}' targeting the role '{2}'", new object[] { entity.GetType().FullName, reference.RelationshipName, reference.TargetRoleName }));
            }
        }

        /// <summary>
        /// Creates a sequence of EntityReferences for state management to work on. Only EntityReferences that
        /// can be "saved" (ie. change the state of the underlying entity) are returned out of this method.
        /// </summary>
        private static IEnumerable<EntityReference> EnumerateSaveReferences(RelationshipManager manager)
        {
            // Keeps single-valued references of independent associations whose source end is not
            // exactly One; these are the references whose keys are stored and restored.
            return manager.GetAllRelatedEnds().OfType<EntityReference>().Where(er =>
                er.RelationshipSet.ElementType.RelationshipEndMembers[er.SourceRoleName].RelationshipMultiplicity != RelationshipMultiplicity.One
                && !((AssociationSet)er.RelationshipSet).ElementType.IsForeignKey);
        }

        /// <summary>
        /// Store any relationship that has incomplete keys.
        /// It is possible for some mapping scenarios to have the same value in both the relationships and in the entity instance 
        /// itself.  Not having duplicated data in the store before changes confuses the graph extension methods.
        /// </summary>
        internal static void StoreReferenceKeyValues(this ObjectContext context, IObjectWithChangeTracker entity)
        {
            // Returns silently when the entity is not tracked by this context.
            if (entity == null)
            {
                throw new ArgumentNullException("entity");
            }

            ObjectStateEntry objectStateEntry;

            if (!context.ObjectStateManager.TryGetObjectStateEntry(entity, out objectStateEntry))
            {
                return;
            }

            var manager = objectStateEntry.RelationshipManager;
            var type = GetCSpaceEntityType(context.MetadataWorkspace, entity.GetType());
            foreach (var entityReference in EnumerateSaveReferences(manager))
            {
                var navigationProperty = type.NavigationProperties.FirstOrDefault(
                    n => ReferenceEquals(n.RelationshipType, entityReference.RelationshipSet.ElementType)
                        && n.FromEndMember.Name == entityReference.SourceRoleName
                        && n.ToEndMember.Name == entityReference.TargetRoleName);
                var value = entityReference.GetValue();
                // A key is stored only when the related entity itself is not loaded, or there is
                // no navigation property to carry it.
                if (navigationProperty == null || value == null)
                {
                    if (entityReference.EntityKey != null)
                    {
                        foreach (var key in entityReference.EntityKey.EntityKeyValues)
                        {
                            var name = CreateReferenceKeyLookup(key.Key, entityReference, navigationProperty);
                            // Add throws if the same name is already present, so calling this
                            // twice for one entity fails.
                            entity.ChangeTracker.ExtendedProperties.Add(name, key.Value);
                        }
                    }
                }
            }
        }
        #endregion

        #region copy of http://archive.msdn.microsoft.com/SelfTrackingEntities/Release/ProjectReleases.aspx?ReleaseId=4433 + patch
        /// <summary>
        /// Tracks every entity seen during attach and maps the key each one would have if
        /// re-created to the key it was actually given, so stored reference keys can be translated.
        /// </summary>
        private sealed class EntityIndex
        {
            private readonly HashSet<IObjectWithChangeTracker> _allEntities;

            private readonly Dictionary<EntityKey, EntityKey> _temporaryKeyMap;
            private readonly ObjectContext _context;


            public EntityIndex(ObjectContext context)
            {
                this._context = context;
                this._allEntities = new HashSet<IObjectWithChangeTracker>();
                this._temporaryKeyMap = new Dictionary<EntityKey, EntityKey>();
            }

            public void Add(ObjectStateEntry entry)
            {
                var entityKey = entry.EntityKey;

                if (!_allEntities.Contains<object>(entry.Entity))
                {
                    this._allEntities.Add(entry.Entity as IObjectWithChangeTracker);
                }

                // Every entity, an added one too, gets a key rebuilt from its values so it matches
                // the form used in stored reference keys, and is mapped to the key it was attached with.
                EntityKey temporaryKey = _context.CreateEntityKey(entityKey.EntityContainerName + "." + entityKey.EntitySetName, entry.Entity);

                // Replacing temp keys with perm keys
                if (!_temporaryKeyMap.ContainsKey(temporaryKey))
                {
                    this._temporaryKeyMap.Add(temporaryKey, entityKey);
                }
            }

            public bool Contains(object entity)
            {
                return this._allEntities.Contains<object>(entity);
            }

            public IEnumerable<IObjectWithChangeTracker> AllEntities
            {
                get { return this._allEntities; }
            }
            public EntityKey ConvertEntityKey(EntityKey targetKey)
            {
                ObjectStateEntry entry;
                // check the targetKey is present in any context
                if (!_context.ObjectStateManager.TryGetObjectStateEntry(targetKey, out entry))
                {
                    // try dynamic as a fallback
                    EntityKey dynamicKey;
                    if (this._temporaryKeyMap.TryGetValue(targetKey, out dynamicKey))
                    {
                        targetKey = dynamicKey;
                    }
                }
                return targetKey;
            }
        }

        /// <summary>
        /// Set of independent-association links, each held once whatever direction it was found
        /// from, together with the state to apply at the end.
        /// </summary>
        private sealed class RelationshipSet : IEnumerable<RelationshipWrapper>
        {
            private readonly HashSet<RelationshipWrapper> _relationships;
            private readonly ObjectContext _context;

            public RelationshipSet(ObjectContext context, IEnumerable<object> allEntities)
            {
                this._context = context;
                this._relationships = new HashSet<RelationshipWrapper>();
                foreach (var entity in allEntities)
                {
                    var entry = context.ObjectStateManager.GetObjectStateEntry(entity);
                    foreach (var relatedEnd in entry.RelationshipManager.GetAllRelatedEnds())
                    {
                        if (!((AssociationType)relatedEnd.RelationshipSet.ElementType).IsForeignKey)
                        {
                            foreach (var targetEntity in relatedEnd)
                            {
                                // normally there should not be duplicates if ((AssociationType)relatedEnd.RelationshipSet.ElementType).IsForeignKey==false;
                                // however there appears to be a bug where ETwoChildrenParentSibling has 6 items as source, causing duplicate key exception
                                // perhaps due to http://msdn.microsoft.com/en-us/library/cc487891.aspx
                                Add(relatedEnd, entity, targetEntity, EntityState.Unchanged);
                            }
                        }
                    }
                }
            }

            public void Add(IRelatedEnd relatedEnd, object sourceEntity, object targetEntity, EntityState state)
            {
                var wrapper = new RelationshipWrapper((AssociationSet)relatedEnd.RelationshipSet,
                        relatedEnd.SourceRoleName, sourceEntity,
                        relatedEnd.TargetRoleName, targetEntity,
                        state);
                // The same link is reached from both of its ends, so a duplicate is ignored and
                // the first state kept.
                if (!_relationships.Contains(wrapper))
                {
                    _relationships.Add(wrapper);
                }
            }

            public void Remove(ObjectStateEntry relationshipEntry)
            {
                // NOTE: remove from lookup upon save to ensure relationship is not created multiple times
                AssociationSet set = (AssociationSet)relationshipEntry.EntitySet;
                // A deleted relationship entry has no current values, so its ends are read from
                // the original values.
                DbDataRecord record = relationshipEntry.State == EntityState.Deleted ? relationshipEntry.OriginalValues : relationshipEntry.CurrentValues;
                var end0 = record.GetOrdinal(set.ElementType.AssociationEndMembers[0].Name);
                var end0ObjectStateEntry = this._context.ObjectStateManager.GetObjectStateEntry((EntityKey)record.GetValue(end0));
                var end0Entity = end0ObjectStateEntry.Entity;
                var end1 = record.GetOrdinal(set.ElementType.AssociationEndMembers[1].Name);
                var end1ObjectStateEntry = this._context.ObjectStateManager.GetObjectStateEntry((EntityKey)record.GetValue(end1));
                var end1Entity = end1ObjectStateEntry.Entity;
                if (end0Entity != null && end1Entity != null)
                {
                    // The state is not part of equality, so Unchanged here still matches a wrapper
                    // stored with any state.
                    var wrapper = new RelationshipWrapper(
                        set,
                        set.ElementType.AssociationEndMembers[0].Name, end0Entity,
                        set.ElementType.AssociationEndMembers[1].Name, end1Entity,
                        EntityState.Unchanged);
                    _relationships.Remove(wrapper);
                }
            }

            public IEnumerator<RelationshipWrapper> GetEnumerator()
            {
                return _relationships.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return _relationships.GetEnumerator();
            }
        }

        /// <summary>
        /// Ends are ordered by the association's own end order, so the same link built from either
        /// side compares equal.
        /// </summary>
        private sealed class RelationshipWrapper : IEquatable<RelationshipWrapper>
        {
            internal readonly AssociationSet AssociationSet;
            internal readonly object End0;
            internal readonly object End1;
            internal readonly EntityState State;

            internal RelationshipWrapper(AssociationSet extent, string role0, object end0, string role1, object end1, EntityState state)
            {
                this.AssociationSet = extent;
                this.State = state;
                if (extent.ElementType.AssociationEndMembers[0].Name == role0)
                {
                    this.End0 = end0;
                    this.End1 = end1;
                }
                else
                {
                    this.End0 = end1;
                    this.End1 = end0;
                }
            }
            internal ReadOnlyMetadataCollection<AssociationEndMember> AssociationEndMembers
            {
                get { return AssociationSet.ElementType.AssociationEndMembers; }
            }

            public override int GetHashCode()
            {
                // The ends are combined by addition, so swapping them does not change the hash.
                return AssociationSet.Name.GetHashCode() ^ (End0.GetHashCode() + End1.GetHashCode());
            }

            public override bool Equals(object obj)
            {
                return Equals(obj as RelationshipWrapper);
            }

            public bool Equals(RelationshipWrapper wrapper)
            {
                if (object.ReferenceEquals(this, wrapper))
                {
                    return true;
                }
                if (wrapper == null)
                {
                    return false;
                }
                // Entities are compared by reference, so two distinct objects with equal keys
                // count as different links.
                if (object.ReferenceEquals(AssociationSet, wrapper.AssociationSet)
                    && object.ReferenceEquals(End0, wrapper.End0)
                    && object.ReferenceEquals(End1, wrapper.End1))
                {
                    return true;
                }
                return false;
            }
        }
        #endregion

        #region copy of http://archive.msdn.microsoft.com/SelfTrackingEntities/Release/ProjectReleases.aspx?ReleaseId=4433 + patch
        /// <summary>
        /// Attaches a graph breadth first: each AddObject raises state manager events, and those
        /// events queue further related entities that a single AddObject call would not reach.
        /// </summary>
        private sealed class AddHelper
        {
            private readonly ObjectContext _context;
            private readonly EntityIndex _entityIndex;

            private readonly Queue<Tuple<string, IObjectWithChangeTracker>> _entitiesToAdd;
            private readonly Queue<Tuple<ObjectStateEntry, string, IEnumerable<object>>> _entitiesDuringAdd;

            public static EntityIndex AddAllEntities(ObjectContext context, string entitySetName, IObjectWithChangeTracker entity)
            {
                var helper = new AddHelper(context);

                try
                {
                    helper.QueueAdd(entitySetName, entity);

                    // HasMore first drains the event queue, so entities discovered by the previous
                    // AddObject are queued before the loop tests for more.
                    while (helper.HasMore)
                    {
                        var tuple = helper.NextAdd();
                        ObjectStateEntry entry = null;
                        // An entity already attached, for example through a link added by a
                        // previous AddObject, is not added again.
                        if (!context.ObjectStateManager.TryGetObjectStateEntry(tuple.Item2, out entry))
                        {
                            context.AddObject(tuple.Item1, tuple.Item2);
                        }
                    }
                }
                finally
                {
                    // The handler is removed even when AddObject throws, so the context is not
                    // left holding a reference to this helper.
                    helper.Detach();
                }
                return helper.EntityIndex;
            }



            private AddHelper(ObjectContext context)
            {
                this._context = context;
                this._context.ObjectStateManager.ObjectStateManagerChanged += HandleStateManagerChange;
                this._entityIndex = new EntityIndex(context);
                this._entitiesToAdd = new Queue<Tuple<string, IObjectWithChangeTracker>>();
                this._entitiesDuringAdd = new Queue<Tuple<ObjectStateEntry, string, IEnumerable<object>>>();
            }

            private void Detach()
            {
                this._context.ObjectStateManager.ObjectStateManagerChanged -= HandleStateManagerChange;
            }

            /// <summary>
            /// Runs for every entity that enters the state manager during attach, including those
            /// brought in by navigation properties.
            /// </summary>
            private void HandleStateManagerChange(object sender, CollectionChangeEventArgs args)
            {
                if (args.Action == CollectionChangeAction.Add)
                {
                    var entity = args.Element as IObjectWithChangeTracker;
                    var entry = this._context.ObjectStateManager.GetObjectStateEntry(entity);
                    var changeTracker = entity.ChangeTracker;
                    // Tracking is switched off so changes made while applying states are not
                    // recorded as new user changes.
                    changeTracker.ChangeTrackingEnabled = false;
                    _entityIndex.Add(entry);

                    // For these navProps
                    var navPropNames = GetCSpaceEntityType(this._context.MetadataWorkspace, entity.GetType()).NavigationProperties.Select(n => n.Name);
                    // Find all the values which are not empty to parse graph.  Check this because it is applicable for self-reference graphs.
                    var nonEmptyOriginalValues =
                        from kvp in changeTracker.OriginalValues
                        where navPropNames.Contains(kvp.Key)
                        select kvp;
                    // Go through any instances that are known for the navProp, and add them to queue
                    foreach (var originalValue in nonEmptyOriginalValues)
                    {
                        if (originalValue.Value != null)
                        {
                            _entitiesDuringAdd.Enqueue(new Tuple<ObjectStateEntry, string, IEnumerable<object>>(entry, originalValue.Key, new[] { originalValue.Value }));
                        }
                    }
                    // Because navProps defered load is off, any previous modifications related end modifications are also added to queue
                    foreach (var objList in changeTracker.ObjectsRemovedFromCollectionProperties)
                    {
                        _entitiesDuringAdd.Enqueue(new Tuple<ObjectStateEntry, string, IEnumerable<object>>(entry, objList.Key, objList.Value));
                    }
                }
            }

            private EntityIndex EntityIndex { get { return this._entityIndex; } }
            private bool HasMore
            {
                get
                {
                    this.ProcessNewAdds();
                    return this._entitiesToAdd.Count > 0;
                }
            }

            private void QueueAdd(string entitySetName, IObjectWithChangeTracker entity)
            {
                // check entity hasn't been seen
                if (!this._entityIndex.Contains(entity))
                {
                    this._entitiesToAdd.Enqueue(new Tuple<string, IObjectWithChangeTracker>(entitySetName, entity));
                }
            }

            private Tuple<string, IObjectWithChangeTracker> NextAdd()
            {
                this.ProcessNewAdds();
                return this._entitiesToAdd.Dequeue();
            }

            private void ProcessNewAdds()
            {
                // Process added objects, find any new added entities, and ensure they are also processed
                while (_entitiesDuringAdd.Count > 0)
                {
                    var newAdds = _entitiesDuringAdd.Dequeue();
                    var relatedEnd = newAdds.Item1.GetRelatedEnd(newAdds.Item2);

                    var entitySetName = relatedEnd.GetEntitySetName();

                    foreach (var newAdd in newAdds.Item3)
                    {
                        // Entities already in the index are skipped, which stops cycles in
                        // self-referencing graphs.
                        QueueAdd(entitySetName, newAdd as IObjectWithChangeTracker);
                    }
                }
            }
        }
        #endregion

        #region copy of http://archive.msdn.microsoft.com/SelfTrackingEntities/Release/ProjectReleases.aspx?ReleaseId=4433 + patch
        /// <summary>
        /// This method keeps the graph intact while making state manager entries for each entity, relationship and FK within the graph.
        /// The relationships are then modified as appropriate for the current state of the entities in the graph.
        /// </summary>
        private static void HandleEntity(ObjectContext context, EntityIndex entityIndex, RelationshipSet allRelationships, IObjectWithChangeTracker entity)
        {
            ChangeEntityStateBasedOnObjectState(context, entity);

            HandleRelationshipKeys(context, entityIndex, allRelationships, entity);

            UpdateOriginalValues(context, entity);
        }

        /// <summary>
        /// Relationships are handled before the entity is marked Deleted, because deleting first
        /// would remove its relationship entries.
        /// </summary>
        private static void HandleDeletedEntity(ObjectContext context, EntityIndex entityIndex, RelationshipSet allRelationships, IObjectWithChangeTracker entity)
        {
            HandleRelationshipKeys(context, entityIndex, allRelationships, entity);

            ChangeEntityStateBasedOnObjectState(context, entity);

            UpdateOriginalValues(context, entity);
        }

        /// <summary>
        /// Entities (not self-tracking ones) don't change OriginalValues which is required if the user wants to update the entity's keys.  
        /// This method updates the original values to match the current values, assuming that we're not deleting or adding the entity. 
        /// </summary>
        private static void UpdateOriginalValues(ObjectContext context, IObjectWithChangeTracker entity)
        {
            // Unchanged and added entities have no original values to push into the state entry.
            if (entity.ChangeTracker.State == ObjectState.Unchanged
                || entity.ChangeTracker.State == ObjectState.Added
                || entity.ChangeTracker.OriginalValues == null)
            {
                return;
            }

            var stateEntry = context.ObjectStateManager.GetObjectStateEntry(entity);
            var originalValues = stateEntry.GetUpdatableOriginalValues();
            var type = GetCSpaceEntityType(context.MetadataWorkspace, entity.GetType());
            foreach (var property in type.Properties)
            {
                object originalValue;
                // Primitive values missing from the tracker's original values keep what the state
                // entry already had.
                if (property.TypeUsage.EdmType is PrimitiveType && entity.ChangeTracker.OriginalValues.TryGetValue(property.Name, out originalValue))
                {
                    SetValue(originalValues, property, originalValue);
                }
                else if (property.TypeUsage.EdmType is ComplexType)
                {
                    var currentComplexOriginalValue = originalValues.GetOriginalValueRecord(property.Name);
                    UpdateOriginalValues((ComplexType)property.TypeUsage.EdmType, entity.GetType().FullName, property.Name, entity.ChangeTracker.OriginalValues, currentComplexOriginalValue);
                }
            }
        }

        private static void UpdateOriginalValues(ComplexType complexType, string entityTypeName, string propertyPathToType, IDictionary<string, object> originalValueSource, OriginalValueRecord complexOriginalValueRecord)
        {
            object originalValue;
            foreach (var property in complexType.Properties)
            {
                var propertyPath = String.Format(CultureInfo.InvariantCulture, "{0}.{1}", propertyPathToType, property.Name);
                if (property.TypeUsage.EdmType is PrimitiveType && originalValueSource.TryGetValue(propertyPath, out originalValue))
                {
                    if (complexOriginalValueRecord != null)
                    {
                        SetValue(complexOriginalValueRecord, property, originalValue);
                    }
                    else if (originalValue != null)
                    {
                        throw new InvalidOperationException(String.Format(CultureInfo.CurrentCulture, "Can not set the original value on the object stored in the property '{0}' on the type '{1}' because the property is null.", propertyPathToType, entityTypeName));
                    }
                }
                else if (property.TypeUsage.EdmType is ComplexType)
                {
                    OriginalValueRecord nextComplexOriginalValues = null;
                    if (complexOriginalValueRecord != null)
                    {
                        nextComplexOriginalValues = complexOriginalValueRecord.GetOriginalValueRecord(property.Name);
                    }
                    UpdateOriginalValues((ComplexType)property.TypeUsage.EdmType, entityTypeName, propertyPath, originalValueSource, nextComplexOriginalValues);
                }
            }
        }

        private static OriginalValueRecord GetOriginalValueRecord(this OriginalValueRecord @record, string name)
        {
            var numericOrdinal = @record.GetOrdinal(name);
            if (!@record.IsDBNull(numericOrdinal))
            {
                return @record.GetDataRecord(numericOrdinal) as OriginalValueRecord;
            }
            return null;
        }

        /// <summary>
        /// A null original value for a non-nullable value type is skipped so the record keeps its
        /// current value instead of throwing.
        /// </summary>
        private static void SetValue(this OriginalValueRecord @record, EdmProperty edmProperty, object value)
        {
            // Don't change the value if trying to set as null, and the native data type is not nullable
            if (value == null)
            {
                var t = ((PrimitiveType)edmProperty.TypeUsage.EdmType).ClrEquivalentType;
                if (t.IsValueType && !(t.IsGenericType && typeof(Nullable<>) == t.GetGenericTypeDefinition()))
                {
                    return;
                }
            }
            var numericOrdinal = @record.GetOrdinal(edmProperty.Name);
            @record.SetValue(numericOrdinal, value);
        }

        /// <summary>
        /// The behavior this method exhibits depends of the current object state.
        /// Keys may be updated as part of this process. Relationships are not altered during this method.
        /// </summary>
        private static void ChangeEntityStateBasedOnObjectState(ObjectContext context, IObjectWithChangeTracker entity)
        {
            switch (entity.ChangeTracker.State)
            {
                case ObjectState.Unchanged:
                    context.ObjectStateManager.ChangeObjectState(entity, EntityState.Unchanged);
                    break;
                case ObjectState.Added:
                // Both flags together occur for an entity added before it was attached to the
                // context.
                case ObjectState.Unchanged | ObjectState.Added: // This happens when the entity was added before it was attached to the context
                    // The graph and its state entries were already added to the context, so the state is left as is
                    break;
                case ObjectState.Modified:
                    context.ObjectStateManager.ChangeObjectState(entity, EntityState.Modified);
                    break;
                case ObjectState.Deleted:
                    context.ObjectStateManager.ChangeObjectState(entity, EntityState.Deleted);
                    break;
            }
        }

        /// <summary>
        /// Works out the EntityType being passed to the context from the CLR Type (type).
        /// Once the EntityType is determined, the type is converted from OSpace to CSpace.
        /// </summary>
        private static EntityType GetCSpaceEntityType(this MetadataWorkspace workspace, Type type)
        {
            EntityType entityType = null;
            StructuralType edmType = null;
            EntityType csEntityType = null;
            // Resolves the CLR type to its object-space type, then to the conceptual-space type;
            // throws when either step fails.
            if (workspace.TryGetItem(type.FullName, DataSpace.OSpace, out entityType)
                && workspace.TryGetEdmSpaceType(entityType, out edmType))
            {
                csEntityType = edmType as EntityType;
            }

            if (csEntityType == null)
            {
                throw new ArgumentException(
                    String.Format(CultureInfo.CurrentCulture, "Unable to find a CSpace type for type {0}", type.FullName));
            }

            return csEntityType;
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Returns the first loaded value, or null when the reference holds nothing; with lazy
        /// loading off this does not query the store.
        /// </summary>
        private static object GetValue(this EntityReference entityReference)
        {
            foreach (var value in entityReference)
            {
                return value;
            }
            return null;
        }

        /// <summary>
        /// Prefers the key of the loaded related entity, since the reference's own EntityKey may be
        /// stale once an entity is attached.
        /// </summary>
        private static EntityKey GetCurrentEntityKey(this EntityReference entityReference, ObjectContext context)
        {
            EntityKey entityKey = null;

            var referenceValue = entityReference.GetValue();
            if (referenceValue != null)
            {
                var stateEntry = context.ObjectStateManager.GetObjectStateEntry(referenceValue);
                entityKey = stateEntry.EntityKey;
            }
            else
            {
                entityKey = entityReference.EntityKey;
            }

            return entityKey;
        }

        private static RelatedEnd GetRelatedEnd(this ObjectStateEntry entry, string navigationPropertyIdentity)
        {
            var type = GetCSpaceEntityType(entry.ObjectStateManager.MetadataWorkspace, entry.Entity.GetType());
            var navPropertyName = GetNavigationProperty(type, navigationPropertyIdentity);
            return entry.RelationshipManager.GetRelatedEnd(navPropertyName.RelationshipType.FullName, navPropertyName.ToEndMember.Name) as RelatedEnd; // Entity Framework 5.0 Fix: Use the relationship type FullName instead of its Name
        }

        private static NavigationProperty GetNavigationProperty(this EntityType entityType, string navigationPropertyIdentity)
        {
            NavigationProperty navigationProperty;
            // The false argument makes the name match case sensitive.
            if (!entityType.NavigationProperties.TryGetValue(navigationPropertyIdentity, false, out navigationProperty))
            {
                throw new InvalidOperationException(
                    String.Format(CultureInfo.CurrentCulture, "Could not find navigation property '{0}' in EntityType '{1}'.", navigationPropertyIdentity, entityType.FullName));

            }
            return navigationProperty;
        }

        private static string GetEntitySetName(this RelatedEnd relatedEnd)
        {
            var entitySet = ((AssociationSet)relatedEnd.RelationshipSet).AssociationSetEnds[relatedEnd.TargetRoleName].EntitySet;
            return entitySet.EntityContainer.Name + "." + entitySet.Name;
        }

        private static bool IsDependentEndOfReferentialConstraint(this RelatedEnd relatedEnd)
        {
            if (relatedEnd.RelationshipSet != null)
            {
                foreach (var referentialConstraint in ((AssociationType)relatedEnd.RelationshipSet.ElementType).ReferentialConstraints)
                {
                    // The source role is the dependent end when a constraint's target role names
                    // it.
                    if (referentialConstraint.ToRole.Name == relatedEnd.SourceRoleName)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool TryGetObjectStateEntry(this ObjectContext context, EntityKey from, EntityKey to, AssociationSet associationSet, AssociationEndMember fromEnd, AssociationEndMember toEnd, out ObjectStateEntry entry)
        {
            // Only Unchanged or Added relationship entries count; deleted ones hold no current
            // values to compare.
            var equivalentEntries = from e in context.ObjectStateManager.GetObjectStateEntries(EntityState.Unchanged | EntityState.Added)
                                    where e.IsRelationship && e.EntitySet == associationSet
                                    select e;
            entry = null;
            foreach (var equivalentEntry in equivalentEntries)
            {
                var currentValues = equivalentEntry.CurrentValues;
                var fromOrdinal = currentValues.GetOrdinal(fromEnd.Name);
                var toOrdinal = currentValues.GetOrdinal(toEnd.Name);
                // EntityKey equality compares key values, so a matching entry is found even when
                // the key objects differ.
                if ((EntityKey)currentValues.GetValue(fromOrdinal) == from &&
                    (EntityKey)currentValues.GetValue(toOrdinal) == to)
                {
                    entry = equivalentEntry;
                    return true;
                }
            }
            return false;
        }
        #endregion
    }
}
