/*
 * Holds a set of many-to-many link rows for one relationship. Uniqueness is decided by
 * RelationshipInformationComparer, not by the links' own Equals. Raw intersect records are turned
 * into links using the stored metadata, so adding entities needs metadata given at construction.
 * MapItems rewrites the whole set in place into its mapped form.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;

namespace CrmToOnline.InformationEntities
{
    public class RelationshipInformationCollection : HashSet<RelationshipInformation>
    {
        private readonly ManyToManyRelationshipMetadata _metadata;

        public string RelationshipName => _metadata.SchemaName;

        public RelationshipInformationCollection(ManyToManyRelationshipMetadata metadata)
            : base(new RelationshipInformationComparer())
        {
            _metadata = metadata;
        }

        public RelationshipInformationCollection(IEnumerable<RelationshipInformation> infoCollection, ManyToManyRelationshipMetadata metadata = null)
            : base(infoCollection, new RelationshipInformationComparer())
        {
            _metadata = metadata;
        }

        public RelationshipInformationCollection(IEnumerable<Entity> records, ManyToManyRelationshipMetadata metadata)
            : base(records.Select(record => new RelationshipInformation(record, metadata)),new RelationshipInformationComparer())
        {
            _metadata = metadata;
        }

        public RelationshipInformationCollection() : this((ManyToManyRelationshipMetadata)null)
        {
        }

        public void AddRange(IEnumerable<RelationshipInformation> relations)
        {
            foreach (RelationshipInformation relation in relations)
            {
                // HashSet.Add returns false for a duplicate, so repeated rows are dropped without
                // notice.
                Add(relation);
            }
        }

        public void AddRange(EntityCollection entities)
        {
            foreach (Entity entity in entities.Entities)
            {
                Add(entity);
            }
        }

        public void AddRange(IEnumerable<Entity> entities)
        {
            foreach (Entity entity in entities)
            {
                Add(entity);
            }
        }

        public void Add(Entity entity)
        {
            // Relies on _metadata, which the parameterless and list constructors may leave null.
            Add(new RelationshipInformation(entity, _metadata));
        }

        public async Task MapItems(System.Func<RelationshipInformation, bool> filter = null)
        {
            if (filter == null) filter = _ => true;
            List<RelationshipInformation> mappedItems = new List<RelationshipInformation>();

            // Each item is mapped in turn, and the results are gathered in a separate list because
            // changing the set while enumerating it would throw.
            foreach (RelationshipInformation item in this.Where(filter))
            {
                var mappedRelationshipInformation = await item.MapReferences();
                if (mappedRelationshipInformation.Reference1 == null ||
                    mappedRelationshipInformation.Reference2 == null)
                {
                    continue;
                }
                mappedItems.Add(mappedRelationshipInformation);
            }

            // Clearing removes every item, including those the filter excluded, so afterwards only
            // mapped items that passed the filter remain.
            Clear();

            AddRange(mappedItems);
        }
    }
}
