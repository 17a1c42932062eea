/*
 * Loads migration settings from an XML file into public fields and writes them back to it. The
 * paths are relative, so the file's location depends on the process's current directory. The
 * static Configuration instance is built the first time the type is used. Its constructor creates
 * the folder and a starter file when they are missing, then calls Load. Load gives each known
 * element a fixed default and records bad values in ErrorLog under the request name "Config",
 * setting ErrorOnLoad instead of throwing. Save re-reads the file, overwrites or appends the
 * elements it owns and leaves the rest in place. The Map and ReverseMap methods translate entity
 * names, attribute names and record references through the mappings Load built, and they pass
 * record identity to RecordMappingCollection.Mapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using CrmToOnline.Converter;
using CrmToOnline.InformationEntities;
using CrmToOnline.OrganizationService;
using CrmToOnline.Properties;
using Microsoft.Xrm.Sdk;

namespace CrmToOnline
{
  /// <summary>
  /// Holds every setting as a mutable public field that other code reads directly from
  /// Config.Configuration. Load assigns a new collection to each collection field rather than
  /// clearing the old one, so a reference a caller kept from before a reload still points at the
  /// old values.
  /// </summary>
  public class Config
  {
    /// <summary>
    /// Receives the traces of Load, Save and the mapping methods. RecycleTraceLog swaps in a new
    /// instance created with the flag set, and every later trace goes to that instance.
    /// </summary>
    private CsvTracing _tracing = CsvTracing.Create(CtoStage.Start, "Configuration", false);
    public const string ConfigFilePath = @".\Configuration\configuration.xml";
    public const string ConfigFolderPath = @".\Configuration";
    public const string TokenCachePath = @".\Configuration\TokenCache";
    public const string SolutionName = "crmtoonlineinterface";

    public static readonly Guid CrmToOnlineRoleGuid = new Guid("E8227664-88E4-E611-80F2-00155D00F36F");
    /// <summary>
    /// This static field initializer means the first touch of Config runs the constructor, which
    /// writes to disk and performs a full Load before any setting is read.
    /// </summary>
    public static Config Configuration = new Config();

    /// <summary>
    /// Built from a constant string on every access, so each caller gets its own array and changing
    /// one copy cannot affect another.
    /// </summary>
    public static byte[] Entropy => System.Text.Encoding.UTF8.GetBytes("ENTROPY_PLACEHOLDER");
    /// <summary>
    /// Load clears this at its start, so it reflects only the latest Load or failed Save. A single
    /// bad entry sets it even when the rest of the file loaded.
    /// </summary>
    public bool ErrorOnLoad { get; private set; }
    public int TracingLevel = 3;
    public TracingCategory TracingCategories = TracingCategory.All;
    public string LogFolder = @".\Log";
    public bool InactiveUserMapping;
    /// <summary>
    /// Guid.Empty means no fallback user is configured; Save writes an empty element in that case.
    /// </summary>
    public Guid FallBackUser;
    public int DefaultTimeZoneCode;
    /// <summary>
    /// Keyed by source user id, with the target user id as the value. Load rejects a second mapping
    /// for the same source, so each source appears once.
    /// </summary>
    public Dictionary<Guid, Guid> UserMapping = new Dictionary<Guid, Guid>();
    /// <summary>
    /// Holds the sources whose mapping was not marked isPrimary="false". Save writes isPrimary from
    /// membership in this list, so the flag survives a save and reload.
    /// </summary>
    public List<Guid> UpdateSourceUsers = new List<Guid>();
    public List<string> ExcludedEntities = new List<string>();
    /// <summary>
    /// The "msdyn_" default holds only while the file has no ExcludedPrefixes element. When the
    /// element exists, Load replaces the whole list, even if the element is empty.
    /// </summary>
    public List<string> ExcludedPrefixes = new List<string> { "msdyn_" };
    /// <summary>
    /// Keyed by entity name, and each group holds the excluded attribute names. Starting from
    /// EmptyLookup keeps this non-null, so Contains and indexing work before any Load.
    /// </summary>
    public ILookup<string, string> ExcludedAttributes = EmptyLookup<string, string>.Instance;
    public List<Guid> ActivePlugInSteps = new List<Guid>();
    public List<Guid> ActiveWorkflows = new List<Guid>();
    public List<int> ExcludedUserQueryTypes = new List<int>();
    /// <summary>
    /// Keyed by the (source entity, target entity) pair. MapAttribute and ReverseMapAttribute
    /// search one group case-insensitively by attribute name, but the tuple key itself compares
    /// ordinally.
    /// </summary>
    public ILookup<(string, string), AttributeMapping> AttributeMappings = EmptyLookup<(string, string), AttributeMapping>.Instance;
    /// <summary>
    /// Maps a source entity to one or more target entities, both lower-cased by Load. A source
    /// listed several times maps to several targets, in file order.
    /// </summary>
    public ILookup<string, string> EntityMappings = EmptyLookup<string, string>.Instance;
    public ILookup<string, string> RelationShipMappings { get; set; } = EmptyLookup<string, string>.Instance;
    /// <summary>
    /// The three converter lists stay separate so Save can write each back to its own element.
    /// ValueConverters is the combined view of all three.
    /// </summary>
    private List<OptionSetValueConverter> _optionSetValueConverters = new List<OptionSetValueConverter>();
    private List<DateTimeBehaviorConverter> _dateTimeBehaviorConverters = new List<DateTimeBehaviorConverter>();
    private List<ConverterBase> _valueConverters = new List<ConverterBase>();
    /// <summary>
    /// Holds the union of the three converter lists, keyed by (SourceEntityName, TargetEntityName).
    /// Load rebuilds it once all three lists are parsed.
    /// </summary>
    public ILookup<(string, string), ConverterBase> ValueConverters = EmptyLookup<(string, string), ConverterBase>.Instance;
    public bool TruncateStrings;
    public List<string> ExperimentalEntities = new List<string>();
    /// <summary>
    /// The value 10 applies only until the first Load, which falls back to 2 when the element is
    /// missing or not an integer.
    /// </summary>
    public int ParallelExecuteMultiples = 10;
    public int BatchSize = 250;
    public bool SerializeEntityProcessing;
    /// <summary>
    /// Maps an entity name, kept as written in the file, to a batch size and task count that
    /// override BatchSize and ParallelExecuteMultiples for that entity.
    /// </summary>
    public Dictionary<string, (int BatchSize, int Tasks)> OverrideBatchSize = new Dictionary<string, (int BatchSize, int Tasks)>();
    /// <summary>
    /// The value 12 applies only until the first Load, which falls back to 6.
    /// </summary>
    public int ExceptionBreak = 12;
    /// <summary>
    /// The value 5 applies only until the first Load, which falls back to 20.
    /// </summary>
    public int BreakTime = 5;
    public bool IgnoreCreateErrors;
    /// <summary>
    /// Read from and written to the BreakConditionIndex element; Save stores it as the enum's
    /// integer value.
    /// </summary>
    public StoppingPoint StoppingPoint;
    public ServiceLogin SourceCredentials;
    public ServiceLogin TargetCredentials;
    /// <summary>
    /// Load forces this to true when either connection has multiple accounts, after the file's own
    /// value has been read.
    /// </summary>
    public bool SavePassword;
    public bool CompareMetadata = true;
    public bool CreateEntities = true;
    public bool AssociateRelationships = true;
    public bool UpdateEntities = true;
    public bool TransferBpfInstancess;
    public bool CreateResolutions = true;
    public bool DeleteRecords;
    public bool EnablePlugInSteps = true;
    public bool EnableWorkflows = true;
    public bool CheckOptionSetValues = true;
    public bool CheckStringLength = true;
    public bool TransferEmptyOptionSetAttributeValue = true;
    public bool TransferShareRecords = true;
    public bool AttachmentExtractorSupport = false;
    public List<string> ForceUpdateEntities = new List<string>();
    public List<string> SkipEntities = new List<string>();
    /// <summary>
    /// Stays null when the UpdateSingleEntity element is absent or blank, and Save writes an empty
    /// element for null.
    /// </summary>
    public List<string> UpdateSingleEntity = null;
    /// <summary>
    /// Stays null unless the element holds an integer, and Save writes an empty element for null.
    /// The same rule applies to CheckStringLengthMaxErrors.
    /// </summary>
    public int? CheckOptionSetValuesMaxErrors = null;
    public int? CheckStringLengthMaxErrors = null;
    public bool DisplayOnlyErrors = false;
    public bool HideSuccessfulTasks = false;

    /// <summary>
    /// Makes sure the folder and file exist before Load runs, so File.ReadAllText in Load fails
    /// only on unreadable or malformed content. A newly created file receives
    /// Resources.StartConfig.
    /// </summary>
    public Config()
    {
      if (!Directory.Exists(ConfigFolderPath))
      {
        Directory.CreateDirectory(ConfigFolderPath);
      }
      if (!File.Exists(ConfigFilePath))
      {
        // The using block disposes the writer and closes the file before Load opens it again.
        using (StreamWriter writer = File.CreateText(ConfigFilePath))
        {
          writer.Write(Resources.StartConfig);
          writer.Flush();
        }
      }
      // Load catches its own errors, so construction completes even with a broken file; callers
      // must check ErrorOnLoad afterwards.
      Load();
    }

    /// <summary>
    /// Affects only traces written after this call; earlier traces stay in the previous sink.
    /// </summary>
    public void RecycleTraceLog()
    {
      _tracing = CsvTracing.Create(CtoStage.Start, "Configuration", true);
    }

    /// <summary>
    /// Parses the file in a fixed order. Most settings are reset to their default before being
    /// read, so an element removed from the file reverts to the default on reload instead of
    /// keeping the old value. Some steps depend on earlier ones: OverrideBatchSize falls back to
    /// BatchSize and ParallelExecuteMultiples, SavePassword is overridden after the credentials are
    /// read, and any Save happens last.
    /// </summary>
    public void Load()
    {
      // All traces of one call share this id so they can be grouped.
      var id = Guid.NewGuid().ToString();
      try
      {
        _tracing.Trace("Start", 1, TracingCategory.Timing, id);
        // Cleared together with ErrorLog's "Config" entries so that errors from a previous load do
        // not linger.
        ErrorOnLoad = false;
        ErrorLog.ClearErrors("Config");
        // An XML or IO failure here jumps to the general catch before any setting changes, so
        // every previous value stays in place.
        var config = XDocument.Parse(File.ReadAllText(ConfigFilePath));
        TracingLevel = 3;
        // A missing element gives null, TryParse fails and the value stays 3.
        if (int.TryParse(config.Descendants("TracingLevel").FirstOrDefault()?.Value, out var tracingLevel))
        {
          TracingLevel = tracingLevel;
        }
        _tracing.Trace(nameof(TracingLevel), 1, TracingCategory.Values, id, TracingLevel);

        TracingCategories = TracingCategory.All;
        // Enum.TryParse accepts both member names and the integer that Save writes, so a saved
        // file reads back unchanged.
        if (Enum.TryParse<TracingCategory>(config.Descendants("TracingCategories").FirstOrDefault()?.Value, out var tracingCategories))
        {
          TracingCategories = tracingCategories;
        }
        _tracing.Trace(nameof(TracingCategories), 1, TracingCategory.Values, id, TracingCategories);

        LogFolder = @".\Log";
        var exceptionLogFolder = config.Descendants("LogFolder").FirstOrDefault()?.Value;
        var invalidPathChars = Path.GetInvalidPathChars();
        // A missing or whitespace value keeps the default folder. A value containing an invalid
        // path character is reported and also keeps the default.
        if (!string.IsNullOrWhiteSpace(exceptionLogFolder))
        {
          if (exceptionLogFolder.All(part => !invalidPathChars.Contains(part)))
          {
            LogFolder = exceptionLogFolder;
          }
          else
          {
            var errorMessage = $"Invalid {nameof(LogFolder)}: {exceptionLogFolder}";
            _tracing.Trace(errorMessage, 1, TracingCategory.Error, id, exceptionLogFolder);
            ErrorLog.AddError(new CtoError(errorMessage) { RequestName = "Config" });
            ErrorOnLoad = true;
          }
        }
        _tracing.Trace(nameof(LogFolder), 1, TracingCategory.Values, id, LogFolder);

        UserMapping = new Dictionary<Guid, Guid>();
        UpdateSourceUsers = new List<Guid>();
        // Only the first UserMapping element is read. Mapping children that lack either attribute
        // are filtered out silently, with no error.
        var userMapping = config.Descendants("UserMapping").FirstOrDefault();
        if (userMapping != null)
        {
          foreach (var node in userMapping.Descendants("Mapping").Where(node => node.Attribute("sourceUser") != null && node.Attribute("targetUser") != null))
          {
            var sourceUserAttribute = node.Attribute("sourceUser");
            var targetUserAttribute = node.Attribute("targetUser");
            var sourceUser = sourceUserAttribute?.Value;
            // An invalid source or target Guid skips only that entry, with an error; later entries
            // are still processed.
            if (!Guid.TryParse(sourceUser, out var sourceGuid))
            {
              var errorMessage = $"Invalid Guid in UserMapping Source Guid '{sourceUser}'";
              _tracing.Trace(errorMessage, 1, TracingCategory.Error, id, sourceUser);
              ErrorLog.AddError(new CtoError(errorMessage) { RequestName = "Config" });
              ErrorOnLoad = true;
              continue;
            }
            var targetUser = targetUserAttribute?.Value;
            if (!Guid.TryParse(targetUser, out var targetGuid))
            {
              var errorMessage = $"Invalid Guid in UserMapping target Guid '{targetUser}'";
              _tracing.Trace(errorMessage, 1, TracingCategory.Error, id, targetUser);
              ErrorLog.AddError(new CtoError(errorMessage) { RequestName = "Config" });
              ErrorOnLoad = true;
              continue;
            }
            // The first mapping for a source wins. Later duplicates are reported and dropped, even
            // when they name a different target.
            if (UserMapping.ContainsKey(sourceGuid))
            {
              var errorMessage = $"Duplicate entry found in UserMapping. Source Id: '{sourceGuid}'";
              _tracing.Trace(errorMessage, 1, TracingCategory.Error, id, node);
              ErrorLog.AddError(new CtoError(errorMessage) { RequestName = "Config" });
              ErrorOnLoad = true;
              continue;
            }
            UserMapping.Add(sourceGuid, targetGuid);
            // Only an explicit, parseable false keeps a source out of UpdateSourceUsers.
            // bool.TryParse ignores case, so "False" excludes, while a missing attribute or a
            // value such as "no" counts as primary.
            if (bool.TryParse(node.Attribute("isPrimary")?.Value, out var isPrimary) && !isPrimary)
            {
              continue;
            }
            if (!UpdateSourceUsers.Contains(sourceGuid))
            {
              UpdateSourceUsers.Add(sourceGuid);
            }
          }
        }
        _tracing.Trace(nameof(UserMapping), 1, TracingCategory.Values, id, UserMapping);
        _tracing.Trace(nameof(UpdateSourceUsers), 1, TracingCategory.Values, id, UpdateSourceUsers);

        var allowInactiveUserMapping = config.Descendants("AllowInactiveUserMapping").FirstOrDefault();
        // A missing element or a non-boolean value gives false.
        if (!bool.TryParse(allowInactiveUserMapping?.Value, out InactiveUserMapping))
        {
          InactiveUserMapping = false;
        }
        _tracing.Trace(nameof(InactiveUserMapping), 1, TracingCategory.Values, id, InactiveUserMapping);

        FallBackUser = Guid.Empty;
        var fallBackUserId = config.Descendants("FallBackUserId").FirstOrDefault()?.Value;
        // A blank value is allowed and leaves Guid.Empty. A non-Guid value is reported, and the
        // failed TryParse also leaves Guid.Empty in the field.
        if (!string.IsNullOrWhiteSpace(fallBackUserId) && !Guid.TryParse(fallBackUserId, out FallBackUser))
        {
          var errorMessage = $"Invalid Guid in FallBackUser Guid '{fallBackUserId}'";
          _tracing.Trace(errorMessage, 1, TracingCategory.Error, id, fallBackUserId);
          ErrorLog.AddError(new CtoError(errorMessage) { RequestName = "Config" });
          ErrorOnLoad = true;
        }
        _tracing.Trace(nameof(FallBackUser), 1, TracingCategory.Values, id, FallBackUser);

        ExcludedEntities = new List<string>();
        var excludedEntities = config.Descendants("ExcludedEntities").FirstOrDefault();
        if (excludedEntities != null)
        {
          // For example, "Account; contact;;" has its end semicolons trimmed, is split, loses
          // blank items, and each item is trimmed and lower-cased, giving ["account","contact"].
          // Duplicates are removed.
          ExcludedEntities = excludedEntities.Value.Trim(';').Split(';').Where(s => !string.IsNullOrWhiteSpace(s)).Select(x => x.Trim().ToLowerInvariant()).Distinct().ToList();
        }
        _tracing.Trace(nameof(ExcludedEntities), 1, TracingCategory.Values, id, ExcludedEntities);

        ExcludedPrefixes = new List<string> { "msdyn_" };
        var excludedPrefixes = config.Descendants("ExcludedPrefixes").FirstOrDefault();
        if (excludedPrefixes != null)
        {
          // An existing element replaces the default, and an empty element gives an empty list,
          // which drops "msdyn_".
          ExcludedPrefixes = excludedPrefixes.Value.Trim(';').Split(';').Where(s => !string.IsNullOrWhiteSpace(s)).Select(x => x.Trim().ToLowerInvariant()).Distinct().ToList();
        }
        _tracing.Trace(nameof(ExcludedPrefixes), 1, TracingCategory.Values, id, ExcludedPrefixes);

        ExcludedAttributes = EmptyLookup<string, string>.Instance;
        var excludedAttributes = config.Descendants("ExcludedAttributes").FirstOrDefault();
        if (excludedAttributes != null)
        {
          // The match is unanchored, so it finds the first name.name run anywhere in the item and
          // skips the whitespace and newlines that Save writes. An item with no dot fails. For
          // example, "account.telephone1" gives ("account","telephone1"). Names keep their case
          // here, unlike the entity lists.
          var regex = new Regex(@"([a-zA-Z0-9_]*)\.([a-zA-Z0-9_]*)");
          var tuples = new List<(string, string)>();
          var items = excludedAttributes.Value.Trim(';').Split(';').Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
          foreach (var item in items)
          {
            var match = regex.Match(item);
            if (!match.Success)
            {
              var errorMessage = $"Invalid Exclude Attribute '{item}'";
              _tracing.Trace(errorMessage, 1, TracingCategory.Error, id, item);
              ErrorLog.AddError(new CtoError(errorMessage) { RequestName = "Config" });
              ErrorOnLoad = true;
            }
            else
              tuples.Add((match.Groups[1].Value, match.Groups[2].Value));
          }
          // Invalid items are reported and skipped, but the valid ones are still stored.
          ExcludedAttributes = tuples.ToLookup(item => item.Item1, item => item.Item2);
        };
        _tracing.Trace(nameof(ExcludedAttributes), 1, TracingCategory.Values, id, ExcludedAttributes);

        ExcludedUserQueryTypes = new List<int>();
        var excludedUserQueryType = config.Descendants("ExcludedUserQueryType").FirstOrDefault();
        if (excludedUserQueryType != null)
        {
          // End semicolons are not trimmed here, but the blank items that result are dropped. Each
          // remaining item must parse as an int.
          var items = excludedUserQueryType.Value.Split(';').Where(s => !string.IsNullOrWhiteSpace(s)).Select(item => item.Trim());
          foreach (var item in items)
          {
            if (int.TryParse(item, out var queryType))
            {
              ExcludedUserQueryTypes.Add(queryType);
            }
            else
            {
              var errorMessage = $"Invalid Query Type '{item}'";
              _tracing.Trace(errorMessage, 1, TracingCategory.Error, id, item);
              ErrorLog.AddError(new CtoError(errorMessage) { RequestName = "Config" });
              ErrorOnLoad = true;
            }
          }
        }
        _tracing.Trace(nameof(ExcludedUserQueryTypes), 1, TracingCategory.Values, id, ExcludedUserQueryTypes);

        ActivePlugInSteps = new List<Guid>();
        var activePlugInSteps = config.Descendants("ActivePlugInSteps").FirstOrDefault();
        if (activePlugInSteps != null)
        {
          // Invalid Guids are reported; a Guid repeated in the list is ignored silently.
          // ActiveWorkflows below follows the same rules.
          var items = activePlugInSteps.Value.Trim(';').Split(';').Where(item => !string.IsNullOrWhiteSpace(item));
          foreach (var item in items)
          {
            if (!Guid.TryParse(item, out var value))
            {
              var errorMessage = $"Invalid Guid '{item}' in ActivePlugInSteps";
              _tracing.Trace(errorMessage, 1, TracingCategory.Error, id, item);
              ErrorLog.AddError(new CtoError(errorMessage) { RequestName = "Config" });
              ErrorOnLoad = true;
            }
            else if (!ActivePlugInSteps.Contains(value))
            {
              ActivePlugInSteps.Add(value);
            }
          }
        }
        _tracing.Trace(nameof(ActivePlugInSteps), 1, TracingCategory.Values, id, ActivePlugInSteps);

        ActiveWorkflows = new List<Guid>();
        var activeWorkflows = config.Descendants("ActiveWorkflows").FirstOrDefault();
        if (activeWorkflows != null)
        {
          var items = activeWorkflows.Value.Trim(';').Split(';').Where(item => !string.IsNullOrWhiteSpace(item));
          foreach (var item in items)
          {
            if (!Guid.TryParse(item, out var value))
            {
              var errorMessage = $"Invalid Guid '{item}' in ActiveWorkflows";
              _tracing.Trace(errorMessage, 1, TracingCategory.Error, id, item);
              ErrorLog.AddError(new CtoError(errorMessage) { RequestName = "Config" });
              ErrorOnLoad = true;
            }
            else if (!ActiveWorkflows.Contains(value))
            {
              ActiveWorkflows.Add(value);
            }
          }
        }
        _tracing.Trace(nameof(ActiveWorkflows), 1, TracingCategory.Values, id, ActiveWorkflows);

        AttributeMappings = EmptyLookup<(string, string), AttributeMapping>.Instance;
        var attributeMappings = config.Descendants("AttributeMappings").FirstOrDefault();
        if (attributeMappings != null)
        {
          // The format is source.attribute-target.attribute. For example,
          // "lead.subject-opportunity.name" gives ("lead","subject","opportunity","name"). Entity
          // names are lower-cased, and attribute names stay as written.
          var regex = new Regex(@"([a-zA-Z0-9_]*)\.([a-zA-Z0-9_]*)-([a-zA-Z0-9_]*)\.([a-zA-Z0-9_]*)");
          var mappings = new List<AttributeMapping>();
          var items = attributeMappings.Value.Split(';').Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
          foreach (var item in items)
          {
            var match = regex.Match(item);
            if (!match.Success)
            {
              var errorMessage = $"Invalid Attribute Mapping '{item.Trim()}'";
              _tracing.Trace(errorMessage, 1, TracingCategory.Error, id, item);
              ErrorLog.AddError(new CtoError(errorMessage) { RequestName = "Config" });
              ErrorOnLoad = true;
            }
            else
              mappings.Add(new AttributeMapping(
                match.Groups[1].Value.ToLowerInvariant(),
                match.Groups[2].Value,
                match.Groups[3].Value.ToLowerInvariant(),
                match.Groups[4].Value));
          }
          // Grouped by entity pair so that MapAttribute needs one lookup per pair.
          AttributeMappings = mappings.ToLookup(
            mapping => (mapping.SourceEntityName, mapping.TargetEntityName),
            mapping => mapping
          );
        }
        _tracing.Trace(nameof(AttributeMappings), 1, TracingCategory.Values, id, AttributeMappings);

        EntityMappings = EmptyLookup<string, string>.Instance;
        var entityMappings = config.Descendants("EntityMappings").FirstOrDefault();
        if (entityMappings != null)
        {
          // For example, "lead-contact" gives ("lead","contact"). Repeating a source with another
          // target gives that source several targets.
          var regex = new Regex(@"([a-zA-Z0-9_]*)-([a-zA-Z0-9_]*)");
          var mappings = new List<(string source, string target)>();
          var items = entityMappings.Value.Split(';').Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
          foreach (var item in items)
          {
            var match = regex.Match(item);
            if (!match.Success)
            {
              var errorMessage = $"Invalid Entity Mapping '{item}'";
              _tracing.Trace(errorMessage, 1, TracingCategory.Error, id, item);
              ErrorLog.AddError(new CtoError(errorMessage) { RequestName = "Config" });
              ErrorOnLoad = true;
            }
            else
              mappings.Add((match.Groups[1].Value.ToLowerInvariant(), match.Groups[2].Value.ToLowerInvariant()));
          }
          EntityMappings = mappings.ToLookup(
           mapping => mapping.source,
           mapping => mapping.target
         );
        }
        _tracing.Trace(nameof(EntityMappings), 1, TracingCategory.Values, id, EntityMappings);

        RelationShipMappings = EmptyLookup<string, string>.Instance;
        var relationShipMappings = config.Descendants("RelationShipMappings").FirstOrDefault();
        if (relationShipMappings != null)
        {
          // Uses the same source-target format as entity mappings, applied to relationship names.
          var regex = new Regex(@"([a-zA-Z0-9_]*)-([a-zA-Z0-9_]*)");
          var mappings = new List<(string source, string target)>();
          var items = relationShipMappings.Value.Split(';').Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
          foreach (var item in items)
          {
            var match = regex.Match(item);
            if (!match.Success)
            {
              var errorMessage = $"Invalid RelationShip Mapping '{item}'";
              _tracing.Trace(errorMessage, 1, TracingCategory.Error, id, item);
              ErrorLog.AddError(new CtoError(errorMessage) { RequestName = "Config" });
              ErrorOnLoad = true;
            }
            else
              mappings.Add((match.Groups[1].Value.ToLowerInvariant(), match.Groups[2].Value.ToLowerInvariant()));
          }
          RelationShipMappings = mappings.ToLookup(
           mapping => mapping.source,
           mapping => mapping.target
         );
        }
        _tracing.Trace(nameof(RelationShipMappings), 1, TracingCategory.Values, id, RelationShipMappings);

        _dateTimeBehaviorConverters = new List<DateTimeBehaviorConverter>();
        var behaviorConverters = config.Descendants("DateTimeConversions").FirstOrDefault();
        if (behaviorConverters != null)
        {
          // The format is entity.attribute,Rule, with an optional .zone suffix, as Save writes it.
          // For example, "account.createdon,SpecificTimeZone.4" gives the groups "account",
          // "createdon", "SpecificTimeZone" and "4". The rule group takes only letters.
          var regex = new Regex(@"([a-zA-Z0-9_]*).([a-zA-Z0-9_]*),([a-zA-Z]*)(.(\d*)){0,1}");
          var items = behaviorConverters.Value.Split(';').Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
          foreach (var item in items)
          {
            var match = regex.Match(item);
            if (!match.Success)
            {
              var errorMessage = $"Invalid DateTime Conversion '{item}'";
              _tracing.Trace(errorMessage, 1, TracingCategory.Error, id, item);
              ErrorLog.AddError(new CtoError(errorMessage) { RequestName = "Config" });
              ErrorOnLoad = true;
            }
            else
            {
              var conversionRuleValue = match.Groups[3].Value;
              // The rule must be spelled exactly as a DateTimeConversionRule member, because this
              // Enum.TryParse overload is case-sensitive.
              if (!Enum.TryParse(conversionRuleValue, out DateTimeConversionRule conversionRule))
              {
                var errorMessage = $"Invalid DateTime Conversion Rule '{conversionRuleValue}'";
                _tracing.Trace(errorMessage, 1, TracingCategory.Error, id, conversionRuleValue);
                ErrorLog.AddError(new CtoError(errorMessage) { RequestName = "Config" });
                ErrorOnLoad = true;
              }
              else
              {
                var entityName = match.Groups[1].Value;
                var attributeName = match.Groups[2].Value;
                var zoneCode = 0;
                // The pattern fixes the group count, so this check passes on every successful
                // match. When the suffix is absent, group 5 is empty, TryParse fails and zoneCode
                // stays 0.
                if (match.Groups.Count > 5)
                {
                  int.TryParse(match.Groups[5].Value, out zoneCode);
                }
                // The entity name is passed in two argument positions, and the time-zone code
                // comes last.
                _dateTimeBehaviorConverters.Add(new DateTimeBehaviorConverter(conversionRule, entityName, attributeName, entityName, zoneCode));
              }
            }
          }
        }
        _tracing.Trace(nameof(_dateTimeBehaviorConverters), 1, TracingCategory.Values, id, _dateTimeBehaviorConverters);

        // A missing or non-integer value gives 0, because a failed TryParse writes 0 into the
        // field.
        int.TryParse(config.Descendants("DefaultTimeZoneCode").FirstOrDefault()?.Value, out DefaultTimeZoneCode);
        _tracing.Trace(nameof(DefaultTimeZoneCode), 1, TracingCategory.Values, id, DefaultTimeZoneCode);

        _optionSetValueConverters = new List<OptionSetValueConverter>();
        var optionSetValueMapping = config.Descendants("OptionSetValueMapping").FirstOrDefault();
        if (optionSetValueMapping != null)
        {
          // Both Mapping and Converter children are accepted, and Mapping children come first.
          // GetConverter results that are not an OptionSetValueConverter are dropped without
          // error.
          var converterNodes = optionSetValueMapping.Elements("Mapping").Concat(optionSetValueMapping.Elements("Converter"));
          foreach (var converterNode in converterNodes)
          {
            if (ConverterBase.GetConverter(converterNode) is OptionSetValueConverter optionSetValueConverter)
            {
              _optionSetValueConverters.Add(optionSetValueConverter);
            }
          }
        }
        _tracing.Trace(nameof(_optionSetValueConverters), 1, TracingCategory.Values, id, _optionSetValueConverters);

        _valueConverters = new List<ConverterBase>();
        var valueConverter = config.Descendants("ValueConverter").FirstOrDefault();
        if (valueConverter != null)
        {

          var converterNodes = valueConverter.Elements("Converter");
          foreach (var converterNode in converterNodes)
          {
            // GetConverter returning null skips that node without an error.
            var convertor = ConverterBase.GetConverter(converterNode);
            if (convertor != null)
            {
              _valueConverters.Add(convertor);
            }

          }
        }
        _tracing.Trace(nameof(_valueConverters), 1, TracingCategory.Values, id, _valueConverters);

        // Within each (source, target) group, the option-set converters come first, then the
        // date-time converters, then the general ones, following the concat order. This must run
        // after all three lists are parsed.
        ValueConverters = _optionSetValueConverters.Cast<ConverterBase>().Concat(_dateTimeBehaviorConverters).Concat(_valueConverters).ToLookup(item => (item.SourceEntityName, item.TargetEntityName), item => item);

        if (!bool.TryParse(config.Descendants("TruncateStrings").FirstOrDefault()?.Value, out TruncateStrings))
        {
          TruncateStrings = false;
        }

        ExperimentalEntities = new List<string>();
        var experimentalEntitiesElement = config.Descendants("ExperimentalEntities").FirstOrDefault();
        // Traces the raw element, or null when it is missing, before parsing it.
        _tracing.Trace(nameof(experimentalEntitiesElement), 1, TracingCategory.Values, id, experimentalEntitiesElement);
        if (experimentalEntitiesElement != null)
        {
          ExperimentalEntities = experimentalEntitiesElement.Value.Split(';').Where(s => !string.IsNullOrWhiteSpace(s)).Select(x => x.Trim().ToLowerInvariant()).Distinct().ToList();
        }
        _tracing.Trace(nameof(ExperimentalEntities), 1, TracingCategory.Values, id, ExperimentalEntities);

        // Falls back to 2 when the element is missing or not an integer.
        if (!int.TryParse(config.Descendants("ParallelExecuteMultiples").FirstOrDefault()?.Value, out ParallelExecuteMultiples))
        {
          ParallelExecuteMultiples = 2;
        }
        _tracing.Trace(nameof(ParallelExecuteMultiples), 1, TracingCategory.Values, id, ParallelExecuteMultiples);

        if (!int.TryParse(config.Descendants("BatchSize").FirstOrDefault()?.Value, out BatchSize))
        {
          BatchSize = 250;
        }
        _tracing.Trace(nameof(BatchSize), 1, TracingCategory.Values, id, BatchSize);

        if (!bool.TryParse(config.Descendants("SerializeEntityProcessing").FirstOrDefault()?.Value, out SerializeEntityProcessing))
        {
          SerializeEntityProcessing = false;
        }
        _tracing.Trace(nameof(SerializeEntityProcessing), 1, TracingCategory.Values, id, SerializeEntityProcessing);

        // Entries have the form "entity,size,tasks". For example, "email,50,4" gives email:
        // (50,4). An entry with the wrong number of fields is skipped. A bad size or task count is
        // reported and replaced by BatchSize or ParallelExecuteMultiples, which is why those two
        // are parsed first.
        OverrideBatchSize = new Dictionary<string, (int BatchSize, int Tasks)>();
        var overrideBatchSize = config.Descendants("OverrideBatchSize").FirstOrDefault();
        if (overrideBatchSize != null)
        {
          var items = overrideBatchSize.Value.Split(';').Where(s => !string.IsNullOrWhiteSpace(s)).Select(item => item.Trim());
          foreach (var item in items)
          {
            var values = item.Split(',');
            if (values.Length != 3)
            {
              var errorMessage = $"Invalid batchSize Override '{item}'";
              _tracing.Trace(errorMessage, 1, TracingCategory.Error, id, item);
              ErrorLog.AddError(new CtoError(errorMessage) { RequestName = "Config" });
              ErrorOnLoad = true;
              continue;
            }
            if (!int.TryParse(values[1], out var size))
            {
              var errorMessage = $"Invalid batchSize '{values[1]}'";
              _tracing.Trace(errorMessage, 1, TracingCategory.Error, id, item);
              ErrorLog.AddError(new CtoError(errorMessage) { RequestName = "Config" });
              ErrorOnLoad = true;
              size = BatchSize;
            }
            if (!int.TryParse(values[2], out var tasks))
            {
              var errorMessage = $"Invalid task count '{values[2]}'";
              _tracing.Trace(errorMessage, 1, TracingCategory.Error, id, item);
              ErrorLog.AddError(new CtoError(errorMessage) { RequestName = "Config" });
              ErrorOnLoad = true;
              tasks = ParallelExecuteMultiples;
            }
            var entityName = values[0];
            // The first override for an entity wins, and later ones are reported.
            if (!OverrideBatchSize.ContainsKey(entityName))
            {
              OverrideBatchSize.Add(entityName, (size, tasks));
            }
            else
            {
              var errorMessage = $"Duplicate BatchSize override {entityName}";
              _tracing.Trace(errorMessage, 1, TracingCategory.Error, id, item);
              ErrorLog.AddError(new CtoError(errorMessage) { RequestName = "Config" });
              ErrorOnLoad = true;
            }
          }
        }
        _tracing.Trace(nameof(OverrideBatchSize), 1, TracingCategory.Values, id, OverrideBatchSize);

        if (!int.TryParse(config.Descendants("ExceptionBreak").FirstOrDefault()?.Value, out ExceptionBreak))
        {
          ExceptionBreak = 6;
        }
        _tracing.Trace(nameof(ExceptionBreak), 1, TracingCategory.Values, id, ExceptionBreak);

        if (!int.TryParse(config.Descendants("BreakTime").FirstOrDefault()?.Value, out BreakTime))
        {
          BreakTime = 20;
        }
        _tracing.Trace(nameof(BreakTime), 1, TracingCategory.Values, id, BreakTime);

        // The element name is singular, and Save writes the same name.
        if (!bool.TryParse(config.Descendants("IgnoreCreateError").FirstOrDefault()?.Value, out IgnoreCreateErrors))
        {
          IgnoreCreateErrors = false;
        }
        _tracing.Trace(nameof(IgnoreCreateErrors), 1, TracingCategory.Values, id, IgnoreCreateErrors);

        // A missing or unparsable BreakConditionIndex gives OnErrors.
        if (!Enum.TryParse(config.Descendants("BreakConditionIndex").FirstOrDefault()?.Value, out StoppingPoint))
        {
          StoppingPoint = StoppingPoint.OnErrors;
        }
        _tracing.Trace(nameof(StoppingPoint), 1, TracingCategory.Values, id, StoppingPoint);

        // The LicenceKey spelling takes precedence, and LicenseKey is read only when the first is
        // absent. Save writes only LicenceKey.
        LicenceManager.Licence.Key = config.Descendants("LicenceKey").FirstOrDefault()?.Value ?? config.Descendants("LicenseKey").FirstOrDefault()?.Value;

        if (!bool.TryParse(config.Descendants("SavePassword").FirstOrDefault()?.Value, out SavePassword))
        {
          SavePassword = false;
        }
        _tracing.Trace(nameof(SavePassword), 1, TracingCategory.Values, id, SavePassword);

        // Credentials are replaced only when their element exists; otherwise the objects from a
        // previous Load stay. Logins that do not specify their own type default to OnPremise for
        // the source side and OAuth for the target side.
        var sourceCrmConnection = config.Descendants("SourceCrmConnection").FirstOrDefault();
        if (sourceCrmConnection != null)
        {
          SourceCredentials = ReadCredentials(sourceCrmConnection, AuthType.OnPremise);
        }

        var targetCrmConnection = config.Descendants("TargetCrmConnection").FirstOrDefault();
        {
          if (targetCrmConnection != null)
          {
            TargetCredentials = ReadCredentials(targetCrmConnection, AuthType.OAuth);
          }
        }
        // Must follow both credential reads. It overrides the SavePassword value read above
        // whenever either side has multiple accounts.
        if (SourceCredentials?.IsMultiAccount == true || TargetCredentials?.IsMultiAccount == true)
        {
          SavePassword = true;
        }

        if (!bool.TryParse(config.Descendants("CompareMetadata").FirstOrDefault()?.Value, out CompareMetadata))
        {
          CompareMetadata = true;
        }
        _tracing.Trace(nameof(CompareMetadata), 1, TracingCategory.Values, id, CompareMetadata);

        if (!bool.TryParse(config.Descendants("CreateEntities").FirstOrDefault()?.Value, out CreateEntities))
        {
          CreateEntities = true;
        }
        _tracing.Trace(nameof(CreateEntities), 1, TracingCategory.Values, id, CreateEntities);

        if (!bool.TryParse(config.Descendants("AssociateRelationships").FirstOrDefault()?.Value, out AssociateRelationships))
        {
          AssociateRelationships = true;
        }
        _tracing.Trace(nameof(AssociateRelationships), 1, TracingCategory.Values, id, AssociateRelationships);

        if (!bool.TryParse(config.Descendants("UpdateEntities").FirstOrDefault()?.Value, out UpdateEntities))
        {
          UpdateEntities = true;
        }
        _tracing.Trace(nameof(UpdateEntities), 1, TracingCategory.Values, id, UpdateEntities);

        // The element is named TransferBpfInstances, although the field name differs.
        if (!bool.TryParse(config.Descendants("TransferBpfInstances").FirstOrDefault()?.Value, out TransferBpfInstancess))
        {
          TransferBpfInstancess = false;
        }
        _tracing.Trace(nameof(TransferBpfInstancess), 1, TracingCategory.Values, id, TransferBpfInstancess);

        if (!bool.TryParse(config.Descendants("CreateResolutions").FirstOrDefault()?.Value, out CreateResolutions))
        {
          CreateResolutions = true;
        }
        _tracing.Trace(nameof(CreateResolutions), 1, TracingCategory.Values, id, CreateResolutions);

        if (!bool.TryParse(config.Descendants("DeleteRecords").FirstOrDefault()?.Value, out DeleteRecords))
        {
          DeleteRecords = false;
        }
        _tracing.Trace(nameof(DeleteRecords), 1, TracingCategory.Values, "Config", DeleteRecords);

        if (!bool.TryParse(config.Descendants("EnablePlugInSteps").FirstOrDefault()?.Value, out EnablePlugInSteps))
        {
          EnablePlugInSteps = true;
        }
        _tracing.Trace(nameof(EnablePlugInSteps), 1, TracingCategory.Values, id, EnablePlugInSteps);

        if (!bool.TryParse(config.Descendants("EnableWorkflows").FirstOrDefault()?.Value, out EnableWorkflows))
        {
          EnableWorkflows = true;
        }
        _tracing.Trace(nameof(EnableWorkflows), 1, TracingCategory.Values, id, EnableWorkflows);

        if (!bool.TryParse(config.Descendants("CheckOptionSetValues").FirstOrDefault()?.Value, out CheckOptionSetValues))
        {
          CheckOptionSetValues = true;
        }
        _tracing.Trace(nameof(CheckOptionSetValues), 1, TracingCategory.Values, id, CheckOptionSetValues);

        if (!bool.TryParse(config.Descendants("CheckStringLength").FirstOrDefault()?.Value, out CheckStringLength))
        {
          CheckStringLength = true;
        }
        _tracing.Trace(nameof(CheckStringLength), 1, TracingCategory.Values, id, CheckStringLength);

        if (!bool.TryParse(config.Descendants("TransferEmptyOptionSetAttributeValue").FirstOrDefault()?.Value, out TransferEmptyOptionSetAttributeValue))
        {
          TransferEmptyOptionSetAttributeValue = true;
        }
        _tracing.Trace(nameof(TransferEmptyOptionSetAttributeValue), 1, TracingCategory.Values, id, TransferEmptyOptionSetAttributeValue);

        if (!bool.TryParse(config.Descendants("TransferShareRecords").FirstOrDefault()?.Value, out TransferShareRecords))
        {
          TransferShareRecords = true;
        }
        _tracing.Trace(nameof(TransferShareRecords), 1, TracingCategory.Values, id, TransferShareRecords);

        if (!bool.TryParse(config.Descendants("AttachmentExtractorSupport").FirstOrDefault()?.Value, out AttachmentExtractorSupport))
        {
          AttachmentExtractorSupport = false;
        }
        _tracing.Trace(nameof(AttachmentExtractorSupport), 1, TracingCategory.Values, id, AttachmentExtractorSupport);

        ForceUpdateEntities = new List<string>();
        var forceUpdateEntities = config.Descendants("ForceUpdateEntities").FirstOrDefault();
        if (forceUpdateEntities != null)
        {
          // Uses the same trim, split, lower-case and distinct pipeline as ExcludedEntities;
          // SkipEntities below does the same.
          ForceUpdateEntities = forceUpdateEntities.Value.Trim(';').Split(';').Where(s => !string.IsNullOrWhiteSpace(s)).Select(x => x.Trim().ToLower()).Distinct().ToList();
        }
        _tracing.Trace(nameof(ForceUpdateEntities), 1, TracingCategory.Values, id, ForceUpdateEntities);

        SkipEntities = new List<string>();
        var skipEntities = config.Descendants("SkipEntities").FirstOrDefault();
        if (skipEntities != null)
        {
          SkipEntities = skipEntities.Value.Trim(';').Split(';').Where(s => !string.IsNullOrWhiteSpace(s)).Select(x => x.Trim().ToLower()).Distinct().ToList();
        }
        _tracing.Trace(nameof(SkipEntities), 1, TracingCategory.Values, id, SkipEntities);

        UpdateSingleEntity = null;
        var updateSingleEntity = config.Descendants("UpdateSingleEntity").FirstOrDefault();
        var updateSingleEntityValue = updateSingleEntity?.Value;
        if (!string.IsNullOrWhiteSpace(updateSingleEntityValue))
        {
          // A non-blank value replaces the null with a list built the same way as
          // ForceUpdateEntities.
          UpdateSingleEntity = updateSingleEntityValue.Trim(';').Split(';').Where(s => !string.IsNullOrWhiteSpace(s)).Select(x => x.Trim().ToLower()).Distinct().ToList();
        }
        _tracing.Trace(nameof(UpdateSingleEntity), 1, TracingCategory.Values, id, UpdateSingleEntity);

        CheckOptionSetValuesMaxErrors = null;
        if (int.TryParse(config.Descendants("CheckOptionSetValuesMaxErrors").FirstOrDefault()?.Value, out var checkOptionSetValuesMaxErrors))
        {
          CheckOptionSetValuesMaxErrors = checkOptionSetValuesMaxErrors;
        }

        CheckStringLengthMaxErrors = null;
        if (int.TryParse(config.Descendants("CheckStringLengthMaxErrors").FirstOrDefault()?.Value, out var checkStringLengthMaxErrors))
        {
          CheckStringLengthMaxErrors = checkStringLengthMaxErrors;
        }

        // Runs only after every setting is parsed, because Save writes all fields back. An earlier
        // call would overwrite the file with values not yet loaded.
        if (NeedImediateSave(config))
        {
          Save();
        }
        // Written only on success; the general catch writes its own end trace.
        _tracing.Trace("End", 1, TracingCategory.Timing, id);
      }
      catch (LowDiskSpaceException)
      {
        // Rethrown so that it reaches the caller instead of being recorded as a configuration
        // error.
        throw;
      }
      catch (Exception ex)
      {
        // After a failure, settings processed before it keep their new values and settings after
        // it keep their previous ones.
        _tracing.Trace("Error", 1, TracingCategory.Error, id, ex);
        ErrorLog.AddError(new CtoError(ex) { RequestName = "Config" });
        ErrorOnLoad = true;
        _tracing.Trace("End - Error", 1, TracingCategory.Timing, id);
      }
    }

    /// <summary>
    /// Edits the existing document rather than building a new one, so unknown elements, comments
    /// and their order survive. Each known element is matched by the first element with that name
    /// at any depth, which is also the element Load reads.
    /// </summary>
    public void Save()
    {
      var id = Guid.NewGuid().ToString();
      _tracing.Trace("Start", 1, TracingCategory.Timing, id);

      _tracing.Trace(nameof(ConfigFilePath), 1, TracingCategory.Values, id, ConfigFilePath);

      XDocument config;
      try
      {
        // If the file cannot be read or parsed, nothing is written and ErrorOnLoad is set; no
        // ErrorLog entry is added here.
        config = XDocument.Parse(File.ReadAllText(ConfigFilePath));
      }
      catch (Exception ex)
      {
        ErrorOnLoad = true;
        _tracing.Trace("Error", 1, TracingCategory.Error, id, ex);
        _tracing.Trace("End - Error", 1, TracingCategory.Timing, id);
        return;
      }

      _tracing.Trace("config", 1, TracingCategory.Values, id, config);

      // Lists are joined with ";" and indented lines. For example, ["account","contact"] becomes
      // newline, four spaces, "account;", newline, four spaces, "contact", newline, two spaces.
      // Load's split and trim turn this back into the same list, and an empty list is written as
      // an empty string. Enums are written as integers, and UserMapping becomes Mapping elements.
      var requiredValues = new Dictionary<string, object>
      {
        { nameof(TracingLevel), TracingLevel },
        { nameof(TracingCategories), (int)TracingCategories },
        { "FallBackUserId", FallBackUser != Guid.Empty ? FallBackUser.ToString("D") : string.Empty },
        { "AllowInactiveUserMapping", InactiveUserMapping },
        {
          "UserMapping", UserMapping.Select(um => new XElement("Mapping",
            new XAttribute("sourceUser", um.Key),
            new XAttribute("targetUser", um.Value),
            new XAttribute("isPrimary", UpdateSourceUsers.Contains(um.Key)))).ToArray()
        },
        { "ExcludedEntities", ExcludedEntities.Any() ? $"{Environment.NewLine}    {string.Join(";" + Environment.NewLine + "    ", ExcludedEntities)}{Environment.NewLine}  " : string.Empty },
        { "ExcludedPrefixes", ExcludedPrefixes.Any() ? $"{Environment.NewLine}    {string.Join(";" + Environment.NewLine + "    ", ExcludedPrefixes)}{Environment.NewLine}  " : string.Empty },
        { "ExcludedAttributes", ExcludedAttributes.Any() ? $"{Environment.NewLine}    {string.Join(";" + Environment.NewLine + "    ", ExcludedAttributes.SelectMany(grouping => grouping.Select(p => grouping.Key + '.' + p)))}{Environment.NewLine}  " : string.Empty },
        { "ActivePlugInSteps", ActivePlugInSteps.Any() ? $"{Environment.NewLine}    {string.Join(";" + Environment.NewLine + "    ", ActivePlugInSteps)}{Environment.NewLine}  " : string.Empty },
        { "ActiveWorkflows", ActiveWorkflows.Any() ? $"{Environment.NewLine}    {string.Join(";" + Environment.NewLine + "    ", ActiveWorkflows)}{Environment.NewLine}  " : string.Empty },
        { "AttributeMappings", AttributeMappings.Any() ? $"{Environment.NewLine}    {string.Join(";" + Environment.NewLine + "    ", AttributeMappings.SelectMany(grouping => grouping.Select(p => p.SourceEntityName + '.' + p.SourceAttributeName + '-' + p.TargetEntityName + '.' + p.TargetAttributeName)))}{Environment.NewLine}  " : string.Empty },
        { "EntityMappings", EntityMappings.Any() ? $"{Environment.NewLine}    {string.Join(";" + Environment.NewLine + "    ", EntityMappings.SelectMany(grouping => grouping.Select(p => grouping.Key + '-' + p)))}{Environment.NewLine}  " : string.Empty },
        { "DateTimeConversions", _dateTimeBehaviorConverters.Any() ? $"{Environment.NewLine}    {string.Join(";" + Environment.NewLine + "    ", _dateTimeBehaviorConverters.Select(item => $"{item.SourceEntityName}.{item.SourceAttributeName},{item.ConversionRule}{(item.ConversionRule == DateTimeConversionRule.SpecificTimeZone ? $".{item.TimeZoneCode}" : string.Empty)}"))}{Environment.NewLine}  " : string.Empty },
        { "OptionSetValueMapping", _optionSetValueConverters.Select(item => item.ToXml()).ToArray() },
        { "ValueConverter", _valueConverters.Select(item => item.ToXml()).ToArray() },
        { nameof(TruncateStrings), TruncateStrings },
        { "ForceUpdateEntities", ForceUpdateEntities.Any() ? $"{Environment.NewLine}    {string.Join(";" + Environment.NewLine + "    ", ForceUpdateEntities)}{Environment.NewLine}  " : string.Empty },
        { "SkipEntities", SkipEntities.Any() ? $"{Environment.NewLine}    {string.Join(";" + Environment.NewLine + "    ", SkipEntities)}{Environment.NewLine}  " : string.Empty },
        { "UpdateSingleEntity", (!(UpdateSingleEntity is null) && UpdateSingleEntity.Any() ? $"{Environment.NewLine}    {string.Join(";" + Environment.NewLine + "    ", UpdateSingleEntity)}{Environment.NewLine}  " : string.Empty) },
        { "CheckOptionSetValuesMaxErrors", CheckOptionSetValuesMaxErrors.HasValue ? CheckOptionSetValuesMaxErrors.Value.ToString() : string.Empty },
        { "CheckStringLengthMaxErrors", CheckStringLengthMaxErrors.HasValue ? CheckStringLengthMaxErrors.Value.ToString() : string.Empty },
        { nameof(ExperimentalEntities), ExperimentalEntities.Any() ? $"{Environment.NewLine}    {string.Join(";" + Environment.NewLine + "    ", ExperimentalEntities)}{Environment.NewLine}  " : string.Empty },
        { nameof(ParallelExecuteMultiples), ParallelExecuteMultiples },
        { nameof(BatchSize), BatchSize },
        { "OverrideBatchSize", OverrideBatchSize.Any() ? $"{Environment.NewLine}    {string.Join(";" + Environment.NewLine + "    ", OverrideBatchSize.Select(item => $"{item.Key},{item.Value.BatchSize},{item.Value.Tasks}"))}{Environment.NewLine}  " : string.Empty },
        { nameof(ExceptionBreak), ExceptionBreak },
        { nameof(BreakTime), BreakTime },
        { "IgnoreCreateError", IgnoreCreateErrors },
        { "BreakConditionIndex", (int)StoppingPoint },
        { "LicenceKey", LicenceManager.Licence.Key },
        { "SourceCrmConnection", CreateLoginXml(SourceCredentials) },
        { "TargetCrmConnection", CreateLoginXml(TargetCredentials) },
        { nameof(SavePassword), SavePassword },
        { nameof(CreateEntities), CreateEntities },
        { nameof(AssociateRelationships), AssociateRelationships },
        { nameof(UpdateEntities), UpdateEntities },
        { "TransferBpfInstances", TransferBpfInstancess },
        { nameof(CreateResolutions), CreateResolutions },
        { nameof(DeleteRecords), DeleteRecords },
        { nameof(TransferShareRecords), TransferShareRecords },
        { nameof(CheckOptionSetValues), CheckOptionSetValues },
        { nameof(CheckStringLength), CheckStringLength },
        { nameof(TransferEmptyOptionSetAttributeValue), TransferEmptyOptionSetAttributeValue },
        { nameof(AttachmentExtractorSupport), AttachmentExtractorSupport }
      };
      _tracing.Trace(nameof(requiredValues), 1, TracingCategory.Values, id, requiredValues);
      foreach (var pair in requiredValues)
      {
        if (config.Descendants(pair.Key).Any())
        {
          // ReplaceAll removes the element's child nodes and attributes before adding the new
          // content. A null value, such as CreateLoginXml returns for no login, leaves the element
          // empty.
          config.Descendants(pair.Key).First().ReplaceAll(pair.Value);
        }
        else
        {
          // A missing element is appended at the end of the root; when the document has no root,
          // the value is not written.
          config.Root?.Add(new XElement(pair.Key, pair.Value));
        }
      }
      _tracing.Trace("config - Post required Values", 1, TracingCategory.Values, id, config);

      // These values are written only when their element already exists, so Save never adds them
      // to a file that lacks them.
      var optionalValues = new Dictionary<string, object>
      {
        { nameof(CompareMetadata), CompareMetadata },
        { nameof(EnablePlugInSteps), EnablePlugInSteps },
        { nameof(EnableWorkflows), EnableWorkflows }
      };
      _tracing.Trace(nameof(optionalValues), 1, TracingCategory.Values, id, optionalValues);

      foreach (var pair in optionalValues)
      {
        if (config.Descendants(pair.Key).Any())
        {
          // SetValue replaces only the text content, and a bool becomes "true" or "false".
          config.Descendants(pair.Key).First().SetValue(pair.Value);
        }
      }
      _tracing.Trace("config - Post optional Values", 1, TracingCategory.Values, id, config);

      // Overwrites the file with the edited document.
      config.Save(ConfigFilePath);
      _tracing.Trace("End", 1, TracingCategory.Timing, id);
    }

    /// <summary>
    /// Maps a source attribute name to its target name for one (source entity, target entity) pair.
    /// Entity names are compared ordinally against the lower-cased keys, so callers must pass
    /// lower-case entity names.
    /// </summary>
    public string MapAttribute(string sourceEntityName, string targetEntityName, string sourceAttributeName, bool fallBack = true)
    {
      if (!AttributeMappings.Contains((sourceEntityName, targetEntityName)))
      {
        // With no mappings for the pair, the source name is returned when fallBack is set or both
        // entities match; otherwise the result is null. For example,
        // ("lead","contact","subject",false) gives null, while ("account","account","name",false)
        // gives "name".
        return fallBack || sourceEntityName == targetEntityName ? sourceAttributeName : null;
      }

      var mappedAttributeName = AttributeMappings[(sourceEntityName, targetEntityName)].FirstOrDefault(item => string.Equals(item.SourceAttributeName, sourceAttributeName, StringComparison.InvariantCultureIgnoreCase))?.TargetAttributeName;
      // With fallBack off and different entities, the mapped name is returned even when it is
      // null; otherwise an unmatched name passes through unchanged. For example, with
      // lead.subject-opportunity.name, "subject" gives "name", and "description" gives null with
      // fallBack off or "description" with it on.
      return (!fallBack && sourceEntityName != targetEntityName) || mappedAttributeName != null ? mappedAttributeName : sourceAttributeName;
    }

    public string ReverseMapAttribute(string sourceEntityName, string targetEntityName, string targetAttributeName)
    {
      if (AttributeMappings.Contains((sourceEntityName, targetEntityName)))
      {
        // Searches by target attribute and returns its source name. An unmatched name passes
        // through unchanged, and there is no fallBack switch.
        return AttributeMappings[(sourceEntityName, targetEntityName)].FirstOrDefault(item => string.Equals(item.TargetAttributeName, targetAttributeName, StringComparison.InvariantCultureIgnoreCase))?.SourceAttributeName ?? targetAttributeName;
      }
      return targetAttributeName;
    }

    public IEnumerable<string> MapEntity(string sourceEntityName)
    {
      // An unmapped entity returns itself, while a mapped one returns all of its targets. For
      // example, lead-contact plus lead-account gives ["contact","account"] for "lead".
      return EntityMappings.Contains(sourceEntityName) ? EntityMappings[sourceEntityName] : new List<string> { sourceEntityName };
    }
    public IEnumerable<string> ReverseMapEntity(string targetEntityName)
    {
      // Scans every group for the target. For example, lead-contact plus account-contact gives
      // ["lead","account"] for "contact", and an unmapped target returns itself. The query is
      // deferred until enumerated.
      return EntityMappings.Any(item => item.Contains(targetEntityName)) ? EntityMappings.Where(item => item.Contains(targetEntityName)).Select(item => item.Key) : new List<string> { targetEntityName };
    }

    /// <summary>
    /// Returns null for a null reference, when the requested target does not fit the configured
    /// mappings, or when the record mapping yields null. Otherwise it returns the mapped record
    /// under the chosen target entity name.
    /// </summary>
    public async Task<EntityReference> MapEntityReference(EntityReference reference, bool fallBackToCallingUser = true, string targetEntityName = null)
    {
      if (reference == null)
      {
        return null;
      }
      if (!EntityMappings.Contains(reference.LogicalName))
      {
        // An unmapped entity is passed to the record mapping only when no specific target is
        // requested or the target equals its own name.
        if (targetEntityName is null || reference.LogicalName == targetEntityName)
        {
          return await RecordMappingCollection.Mapping.Map(reference, fallBackToCallingUser);
        }

        _tracing.Trace($"Requested Target Entity {targetEntityName} does not match Reference LogicalName {reference.LogicalName} and no Mappings are configured.", 1, TracingCategory.Error, reference.Id.ToString());
        return null;
      }
      if (!EntityMappings[reference.LogicalName].Any())
      {
        _tracing.Trace($"Entity Mappings Empty found for {reference.LogicalName}", 1, TracingCategory.Error, reference.Id.ToString());
        return null;
      }
      // A requested target must be one of the targets configured for this source entity.
      if (targetEntityName != null && !EntityMappings[reference.LogicalName].Contains(targetEntityName))
      {
        _tracing.Trace($"Requested Target Entity {targetEntityName} not found in Mappings for {reference.LogicalName}", 1, TracingCategory.Error, reference.Id.ToString());
        return null;
      }
      // Without a requested target, the first configured target in file order is used.
      targetEntityName ??= EntityMappings[reference.LogicalName].First();

      var mappedReference = await RecordMappingCollection.Mapping.Map(reference, fallBackToCallingUser);
      if (mappedReference == null)
      {
        return null;
      }

      // The mapped record's id is re-wrapped under the target entity name when the names differ.
      // For example, lead to contact turns a mapped "lead" reference into a "contact" reference
      // with the same Id.
      return mappedReference.LogicalName == targetEntityName ? mappedReference : new EntityReference(targetEntityName, mappedReference.Id);
    }

    public async Task<List<EntityReference>> ReverseMapEntityReference(EntityReference reference)
    {
      if (reference == null)
      {
        return null;
      }
      // The record is reverse mapped before the entity check, so the record mapping is consulted
      // in every case except a null input.
      var reverseMappedReference = await RecordMappingCollection.Mapping.ReverseMap(reference);
      if (!EntityMappings.SelectMany(item => item).Contains(reference.LogicalName))
      {
        // A logical name that is not a target of any entity mapping gives a one-element list.
        return new List<EntityReference> { reverseMappedReference };
      }

      // Returns one reference per source entity, all sharing one Id. For example, with
      // lead-contact and account-contact, a contact gives a lead reference and an account
      // reference.
      return ReverseMapEntity(reference.LogicalName).Select(sourceEntityName => reverseMappedReference.LogicalName == sourceEntityName ? reverseMappedReference : new EntityReference(sourceEntityName, reverseMappedReference.Id)).ToList();
    }

    /// <summary>
    /// Builds the child elements for a connection node. Null or empty logins give null, which makes
    /// Save's ReplaceAll empty the element. Each credential is serialized with the current
    /// SavePassword flag.
    /// </summary>
    private XElement[] CreateLoginXml(ServiceLogin login)
    {
      if (login == null || login.IsEmpty)
      {
        return null;
      }
      return new XElement[] {
        new XElement("Address", login.Address),
        new XElement("Logins", login.Credentials.Select(crmCredentials => crmCredentials.ToXml(SavePassword)))
      };
    }

    /// <summary>
    /// Address comes from a direct child and is null when absent. Every Login element at any depth
    /// below the node becomes one credential, created with this side's default auth type.
    /// </summary>
    private ServiceLogin ReadCredentials(XElement connectionNode, AuthType defaultAuthType)
    {
      _tracing.Trace("Start", 1, TracingCategory.Timing, "Config");
      var login = new ServiceLogin(connectionNode.Element("Address")?.Value);
      foreach (var node in connectionNode.Descendants("Login"))
      {
        login.Credentials.Add(CrmCredentials.Create(node, defaultAuthType));
      }
      _tracing.Trace("End", 1, TracingCategory.Timing, "Config");
      return login;
    }

    private bool NeedImediateSave(XDocument config)
    {
      // Fires for any isEncrypted attribute that does not parse to true. Password elements without
      // the attribute do not count, because Attributes yields nothing for them.
      if (config.Descendants("Password").Attributes("isEncrypted").Any(attribute =>
          {
            return !(bool.TryParse(attribute.Value, out var isEncrypted) && isEncrypted);
          }))
      {
        // needs Encrypting
        return true;
      }

      // The expression !x?.IsEmpty == true holds only when the login exists and is not empty. A
      // null login makes the expression null, which does not equal true.
      if (config.Descendants("Credentials").Any() && (!SourceCredentials?.IsEmpty == true || !TargetCredentials?.IsEmpty == true))
      {
        // is Converting 
        return true;
      }
      return false;
    }

    /// <summary>
    /// Holds one shared empty lookup per type pair. ToLookup over an empty sequence yields zero
    /// groups, so Contains returns false and indexing any key returns an empty sequence. It serves
    /// as the initial and reset value so that the lookup fields are never null.
    /// </summary>
    public static class EmptyLookup<TKey, TElement>
    {
      public static ILookup<TKey, TElement> Instance { get; } = Enumerable.Empty<TElement>().ToLookup(x => default(TKey));
    }
  }
}
