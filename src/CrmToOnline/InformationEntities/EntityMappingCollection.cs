using CrmToOnline.Connection;
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Threading.Tasks;

namespace CrmToOnline.InformationEntities
{
    /// <summary>
    /// Holds the Entity and EntityAttribute Mappings
    /// </summary>
    public class EntityMappingCollection
    {
        /// <summary>
        /// Path to the mapping file
        /// </summary>
        private const string MappingFilePath = @".\Configuration\mapping.xml";
        /// <summary>
        /// Path to the counter file - legacy, for cleanup only
        /// </summary>
        private const string CounterFilePath = @".\Configuration\counter.xml";

        /// <summary>
        /// Collection of the Mappings
        /// </summary>
        public List<EntityMapping> Mappings
        {
            get => UserMapping.Mappings.Concat(_otherMappings).ToList();
        }

        private List<EntityMapping> _otherMappings;

        private EntityReference _callingUser;

        public UserMappingCollection UserMapping;

        /// <summary>
        /// Creates and reads the mappings
        /// </summary>
        public EntityMappingCollection()
        {
            Reset();
        }

        /// <summary>
        /// Resets the mappings
        /// </summary>
        public void Reset()
        {
            _otherMappings = new List<EntityMapping>();

            ReadMapping();

            UserMapping = new UserMappingCollection();
        }

        /// <summary>
        /// Reads the Mapping from the Mapping.xml
        /// </summary>
        public void ReadMapping()
        {
            if (File.Exists(MappingFilePath))
            {
                using (FileStream mappingStream = File.OpenRead(MappingFilePath))
                {
                    var mappingXmlByte = new byte[mappingStream.Length];
                    mappingStream.Read(mappingXmlByte, 0, mappingXmlByte.Length);
                    try
                    {
                        XDocument mappingXml = XDocument.Parse(Encoding.UTF8.GetString(mappingXmlByte));
                        _otherMappings =
                            (from mapping in
                             mappingXml.Descendants("EntityMapping").Where(a => a.Attribute("source") != null && a.Attribute("target") != null && a.Attribute("type") != null && a.Attribute("type")?.Value != "systemuser")
                             select new EntityMapping(mapping.Attribute("type")?.Value, new Guid(mapping.Attribute("source").Value),
                                 new Guid(mapping.Attribute("target").Value))).ToList();
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidOperationException("Could not Parse Mapping.xml", ex);
                    }
                }
            }
            else if (File.Exists(CounterFilePath))
            {
                File.Move(CounterFilePath, CounterFilePath.Replace(".xml", $"_{DateTime.Now:yyyy-MM-ddTHHmmss}.xml"));
            }
        }

        /// <summary>
        /// Maps a EntityReference to a new EntityReference
        /// </summary>
        /// <param name="reference">EntityReference</param>
        /// <param name="fallBackToCallingUser">Indicates if non existing system users should be replaced with the calling user. Default true</param>
        /// <returns>EntityReference</returns>
        public EntityReference Map(EntityReference reference, bool fallBackToCallingUser = true)
        {
            if (reference == null)
            {
                return null;
            }

            var mapping = Mappings.FirstOrDefault(m => m.EntityName == reference.LogicalName && m.Source == reference.Id);

            var mappedReference = mapping?.ToEntityReference(Direction.Target);

            return mappedReference ?? ((reference.LogicalName == "systemuser" && fallBackToCallingUser) ? _callingUser : reference);
        }

        /// <summary>
        /// Maps a EntityReference to a new EntityReference
        /// </summary>
        /// <param name="reference">EntityReference</param>
        /// <returns>EntityReference</returns>
        public EntityReference ReverseMap(EntityReference reference)
        {
            var mapping = Mappings.FirstOrDefault(m => m.EntityName == reference.LogicalName && m.Target == reference.Id);

            return mapping?.ToEntityReference(Direction.Source) ?? reference;
        }

        /// <summary>
        /// Checks if the id (source or target) is in the mapping model
        /// </summary>
        /// <param name="id">The id</param>
        /// <returns>if contained</returns>
        public bool Contains(Guid id) => Mappings.Any(m => m.Source == id || m.Target == id);

        /// <summary>
        /// Checks if the reference (source or target) is in the mapping model
        /// </summary>
        /// <param name="reference">The Reference</param>
        /// <returns>if contained</returns>
        public bool Contains(EntityReference reference) => Mappings.Any(m => m.EntityName == reference.LogicalName && (m.Source == reference.Id || m.Target == reference.Id));

        /// <summary>
        /// Checks if the entity is mapped
        /// </summary>
        /// <param name="entityName">The Reference</param>
        /// <returns>if contained</returns>
        public bool ContainsEntity(string entityName) => Mappings.Any(item => item.EntityName == entityName);

        /// <summary>
        /// Adds/Replaces a mapping
        /// </summary>
        /// <param name="mapping">Mapping to add</param>
        public void Add(EntityMapping mapping)
        {
            _otherMappings.RemoveAll(m => m.Source == mapping.Source && m.EntityName == mapping.EntityName);
            _otherMappings.Add(mapping);
        }

        /// <summary>
        /// Writes the mapping to mapping.xml
        /// </summary>
        public void SaveMapping()
        {
            var xmlMappingList = new XDocument(new XElement("EntityMappings", Mappings.Select
                (
                    p => new XElement("EntityMapping",
                                        new XAttribute("type", p.EntityName),
                                        new XAttribute("source", p.Source),
                                        new XAttribute("target", p.Target)))
                )
            );

            using (var fileStreamCounter = File.Create(MappingFilePath))
            {
                var xmlCounterByte = Encoding.UTF8.GetBytes(xmlMappingList.ToString());
                fileStreamCounter.Write(xmlCounterByte, 0, xmlCounterByte.Length);
            }
        }

        public List<UserMapping> GetDisabledUser(Direction direction)
        {
            return UserMapping.Mappings.Where(m => (m.IsDisabled & direction) != Direction.None).ToList();
        }

        public async Task SetDiabledUser(CrmConnection source, CrmConnection target)
        {
            await UserMapping.SetDisabledUserMappings(source, target);
        }

        public async Task SetCallingUser(CrmConnection targetConnection)
        {
            _callingUser = new EntityReference("systemuser", await targetConnection.CallerId());
        }

        /// <summary>
        /// The singleton for the Mapping
        /// </summary>
        public static EntityMappingCollection Mapping = new EntityMappingCollection();
    }
}
