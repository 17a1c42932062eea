/*
 * Runs one migration between a source and a target CRM organization. It opens both connections and
 * runs the pre checks. If none of them asks for a stop, it goes through fixed stages in order:
 * administration records, record creation, saving the record mapping, many-to-many associations,
 * updates, business process flow instances, closing records and final work. Each stage builds its
 * process objects, registers their progress controls on that stage's form panel through AddToForm,
 * switches the form to the panel, and runs the processes in rank groups, highest rank first,
 * finishing each group before the next starts. The stages share static state: Config.Configuration
 * decides which stages and processes exist, PreCheck fills EntityInformationCollection.Source and
 * Target for the later stages to read, and RecordMappingCollection.Mapping is prepared in PreCheck
 * and saved after creation. Faults and exceptions are collected in a ProcessEndInformation, which
 * Start returns instead of throwing.
 */
using CrmToOnline.Connection;
using CrmToOnline.Converter;
using CrmToOnline.InformationEntities;
using CrmToOnline.OrganizationService;
using CrmToOnline.Processes;
using static CrmToOnline.QueryGenerator;
using CrmToOnline.UserControls;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CrmToOnline
{
    /// <summary>
    /// Holds only the form and a tracer; all data for a run lives in locals and in the static
    /// collections that Start and its stages fill.
    /// </summary>
    public class ProcessScheduler
    {
        /// <summary>
        /// The main form; its Panels indexer, keyed by CtoStage, supplies the panel controls, and
        /// SetViewPanelControl switches which stage panel is visible.
        /// </summary>
        private readonly MainForm _formController;
        /// <summary>
        /// One tracer serves every stage method; milestones are traced at level 1 and dumps of
        /// intermediate lists at level 2 or 5, each with a category.
        /// </summary>
        private readonly CsvTracing _tracing = CsvTracing.Create(CtoStage.Start, nameof(ProcessScheduler), true);

        /// <summary>
        /// Only stores the form reference; nothing connects or runs until Start is called.
        /// </summary>
        public ProcessScheduler(MainForm form)
        {
            _formController = form;

        }

        #region Main

        /// <summary>
        /// Start
        /// </summary>
        public async Task<ProcessEndInformation> Start(ServiceLogin sourceLogin, ServiceLogin targetLogin)
        {
            // Collects faults, exceptions and the name of the failing phase; every path through
            // Start returns it, so callers read ProcessFaults rather than catching exceptions.
            var processEnd = new ProcessEndInformation();

            try
            {
                _tracing.Trace("Start", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(Start));
                #region Initialize

                _tracing.Trace("Initializing Connections", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(Start));

                // Connections come from the login objects; a failure here is caught below and
                // reported as a scheduler fault.
                var sourceCrm = sourceLogin.GetConnection<SourceCrmConnection>();
                var targetCrm = targetLogin.GetConnection<TargetCrmConnection>();

                // A single step manager serves the whole run; each stage passes it on, so
                // temporary plug-in steps are created and removed through the same object.
                var plugInSteps = new PlugInStepManager(targetCrm);

                // PreCheck records failed checks in processEnd instead of throwing, so the fault
                // list has to be tested right after it returns.
                var (sourceMetadata, targetMetadata) = await PreCheck(sourceCrm, targetCrm, processEnd, plugInSteps);

                // Any fault from PreCheck, including a planned stop, ends the run before any stage
                // process runs; the finally block still writes the error log.
                if (processEnd.ProcessFaults.Any())
                {
                    // 'Pre Check' names the failing phase here; faults caught later are reported
                    // under 'Scheduler'.
                    processEnd.FaultingProcess = "Pre Check";
                    _tracing.Trace("End - Faults after PreCheck", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(Start));
                    return processEnd;
                }

                // The counter is shared by the processes of every stage and is disposed once
                // Finish returns or an exception leaves the block.
                using (var counter = new Counter())
                {
                    _tracing.Trace("counter", 5, TracingCategory.Timing, nameof(ProcessScheduler), counter, nameof(Start));

                    #endregion

                    #region Processes

                    // Administration returns the administration entity names it handled, so Create
                    // can leave out mappings that would create those records again.
                    var administrationEntities =
                        await Administration(sourceCrm, targetCrm, sourceMetadata, targetMetadata, counter, plugInSteps);

                    await Create(sourceCrm, targetCrm, counter, plugInSteps, administrationEntities);

                    // Saves the source-to-target record mapping filled during Administration and
                    // Create, before Associate, Update, process flows and closing run.
                    await RecordMappingCollection.Mapping.SaveMapping();

                    _tracing.Trace("Mapping saved", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(Start));

                    // Associations run before Update in this sequence.
                    await Associate(sourceCrm, targetCrm, sourceMetadata, targetMetadata, counter);

                    await Update(sourceCrm, targetCrm, counter, plugInSteps);

                    await BusinessProcessFlow(sourceCrm, targetCrm, counter, plugInSteps);

                    await Close(sourceCrm, targetCrm, counter, plugInSteps);

                    // Finish runs only when every earlier stage returned without throwing; an
                    // exception jumps to the catch blocks and skips it.
                    await Finish(sourceCrm, targetCrm, counter);

                    #endregion
                }
            }
            catch (LowDiskSpaceException ex)
            {
                // Low disk space is recorded with its raw message and returned at once, so the
                // error trace and the result traces below are skipped; the finally block still
                // runs before the method returns.
                processEnd.ProcessFaults.Add(ex.Message);
                processEnd.Exceptions.Add(ex);
                processEnd.FaultingProcess = "Scheduler";

                return processEnd;
            }
            catch (Exception ex)
            {
                // Any other exception is traced and recorded with an 'Error during execution'
                // prefix, and control then falls through to the result traces and the normal
                // return.
                _tracing.Trace(ex.Message, 1, TracingCategory.Error, nameof(ProcessScheduler), ex, nameof(Start));

                processEnd.ProcessFaults.Add($@"Error during execution: {ex.Message}");
                processEnd.Exceptions.Add(ex);

                processEnd.FaultingProcess = "Scheduler";
            }
            finally
            {
                // Runs on every path, including the early return after PreCheck faults and the low
                // disk space return, so errors queued in ErrorLog are written at the end of every
                // run.
                await ErrorLog.WriteErrors();
            }
            // These result traces run after a normal end or a general exception, but not after the
            // PreCheck return or the low disk space return.
            _tracing.Trace("processEnd", 1, TracingCategory.Results, nameof(ProcessScheduler), processEnd, nameof(Start));
            _tracing.Trace($"End", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(Start));
            return processEnd;
        }
        #endregion

        #region PreCheck

        /// <summary>
        /// Builds and runs the pre checks, loads source and target metadata, fills
        /// EntityInformationCollection.Source and Target, and turns the lowest check result into a
        /// stop reason in processEnd. The metadata pair is returned even when a stop is recorded,
        /// and Start then discards it.
        /// </summary>
        private async Task<(EntityMetadata[] sourceMetadata, EntityMetadata[] targetMetadata)> PreCheck(SourceCrmConnection sourceCrm, TargetCrmConnection targetCrm,
            ProcessEndInformation processEnd, PlugInStepManager plugInStepManager)
        {
            _tracing.Trace($"{nameof(PreCheck)} - Init", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(PreCheck));

            // The order of these AddToForm calls sets the order of the trackers on the PreCheck
            // panel.
            var componentCheck = new ComponentCheck(targetCrm, plugInStepManager);
            AddToForm(CtoStage.PreCheck, componentCheck);

            var licenceCheck = new LicenceCheck(targetCrm);
            AddToForm(CtoStage.PreCheck, licenceCheck);

            var userMapping = new UserMappingCheck(sourceCrm, targetCrm);
            AddToForm(CtoStage.PreCheck, userMapping);

            var settingsCheck = new SettingsCheck(sourceCrm, targetCrm);
            AddToForm(CtoStage.PreCheck, settingsCheck);

            var sourceMetadataProcess = new RetrieveMetadata("source", sourceCrm);
            AddToForm(CtoStage.PreCheck, sourceMetadataProcess);

            var targetMetadataProcess = new RetrieveMetadata("target", targetCrm);
            AddToForm(CtoStage.PreCheck, targetMetadataProcess);

            var configurationCheck = new ConfigurationCheckProcess(targetCrm);
            AddToForm(CtoStage.PreCheck, configurationCheck);

            CompareMetadata compareMetadata = null;
            // The three optional checks are built only when their configuration switch is on; a
            // null local later tells the method not to execute that check.
            if (Config.Configuration.CompareMetadata)
            {
                compareMetadata = new CompareMetadata(sourceCrm, targetCrm);
                AddToForm(CtoStage.PreCheck, compareMetadata);
            }

            OptionSetValueCheck optionSetValueCheck = null;
            if (Config.Configuration.CheckOptionSetValues)
            {
                optionSetValueCheck = new OptionSetValueCheck(sourceCrm, targetCrm);
                AddToForm(CtoStage.PreCheck, optionSetValueCheck);
            }

            StringLengthCheck stringLengthCheck = null;
            if (Config.Configuration.CheckStringLength)
            {
                stringLengthCheck = new StringLengthCheck(sourceCrm, targetCrm);
                AddToForm(CtoStage.PreCheck, stringLengthCheck);
            }

            _tracing.Trace($"{nameof(PreCheck)} - Display", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(PreCheck));

            // The panel switch is requested only after every check has been registered on the
            // panel.
            ClassExtensions.BeginInvoke(_formController, (Action)(() => _formController.SetViewPanelControl(CtoStage.PreCheck)));

            // Each task yields a StoppingPoint, and the minimum of these decides whether the run
            // stops. The component, licence, user mapping, settings and configuration checks are
            // always added, so the list holds five to eight tasks and Min never sees an empty
            // sequence.
            List<Task<StoppingPoint>> preCheckTasks = new List<Task<StoppingPoint>>();

            _tracing.Trace($"{nameof(PreCheck)} - Start Tasks", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(PreCheck));

            preCheckTasks.Add(componentCheck.Execute());
            // The licence check's own result is not used. The continuation runs once the check
            // completes, faulted or not, and maps the loaded licence type instead: Demo gives
            // OnWarnings, Standard and Enterprise give Always, None gives Never, and any other
            // type gives OnErrors.
            preCheckTasks.Add(licenceCheck.Execute().ContinueWith(task =>
            {
                switch (LicenceManager.Licence.Type)
                {
                    case LizenzTyp.Demo:
                        return StoppingPoint.OnWarnings;
                    case LizenzTyp.Standard:
                    case LizenzTyp.Enterprise:
                        return StoppingPoint.Always;

                    case LizenzTyp.None:
                        return StoppingPoint.Never;
                    default:
                        return StoppingPoint.OnErrors;
                }
            }));

            // Both metadata retrievals start here and run while the users below are set; each is
            // awaited only where its result is first needed.
            var getSourceMetadata = sourceMetadataProcess.Execute();
            var getTargetMetadata = targetMetadataProcess.Execute();

            // Disabled and calling users are set on the shared record mapping first; the user
            // mapping and settings checks start only after these two awaits finish.
            await RecordMappingCollection.Mapping.SetDisabledUser(sourceCrm, targetCrm);
            await RecordMappingCollection.Mapping.SetCallingUser(targetCrm);

            preCheckTasks.Add(userMapping.Execute());
            preCheckTasks.Add(settingsCheck.Execute());

            // Source metadata is awaited first, so the source collection can be filled while the
            // target retrieval may still be running.
            var sourceMetadata = await getSourceMetadata;
            _tracing.Trace("sourceMetadata", 5, TracingCategory.Timing, nameof(ProcessScheduler), sourceMetadata, nameof(PreCheck));


            _tracing.Trace($"{nameof(EntityInformationCollection)}.{nameof(EntityInformationCollection.Source)} - Initial", 5, TracingCategory.Timing, nameof(ProcessScheduler), EntityInformationCollection.Source, nameof(PreCheck));
            // First pass adds custom entities whose logical name starts with no excluded prefix,
            // that are neither process flow nor intersect entities, and that have a Read
            // privilege. With 'new_' in ExcludedPrefixes, new_project is left out.
            EntityInformationCollection.Source.AddRange(sourceMetadata
                .Where(m => m.IsCustomEntity == true    && !Config.Configuration.ExcludedPrefixes.Exists(prefix => m.LogicalName.StartsWith(prefix)) &&
                            m.IsBPFEntity != true       && m.IsIntersect != true &&
                            Array.Exists(m.Privileges, priv => priv.PrivilegeType == PrivilegeType.Read)));
            _tracing.Trace($"{nameof(EntityInformationCollection)}.{nameof(EntityInformationCollection.Source)} - custom Entities", 5, TracingCategory.Timing, nameof(ProcessScheduler), EntityInformationCollection.Source, nameof(PreCheck));

            // Second pass adds every process flow entity, without the custom, prefix or privilege
            // filters.
            EntityInformationCollection.Source.AddRange(sourceMetadata
                .Where(m => m.IsBPFEntity == true));
            _tracing.Trace($"{nameof(EntityInformationCollection)}.{nameof(EntityInformationCollection.Source)} - BPF Entities", 5, TracingCategory.Timing, nameof(ProcessScheduler), EntityInformationCollection.Source, nameof(PreCheck));

            // Third pass adds the configured experimental entities, matched by exact logical name;
            // the extra true argument is passed only for this group.
            EntityInformationCollection.Source.AddRange(
                sourceMetadata.Where(m => Config.Configuration.ExperimentalEntities.Contains(m.LogicalName)), true);
            _tracing.Trace($"{nameof(EntityInformationCollection)}.{nameof(EntityInformationCollection.Source)} - experimental Entities", 5, TracingCategory.Timing, nameof(ProcessScheduler), EntityInformationCollection.Source, nameof(PreCheck));

            var targetMetadata = await getTargetMetadata;
            _tracing.Trace("targetMetadata", 5, TracingCategory.Timing, nameof(ProcessScheduler), targetMetadata, nameof(PreCheck));

            _tracing.Trace($"{nameof(EntityInformationCollection)}.{nameof(EntityInformationCollection.Target)} - Initial", 5, TracingCategory.Timing, nameof(ProcessScheduler), EntityInformationCollection.Target, nameof(PreCheck));

            // The target collection is filled with the same three passes and filters as the
            // source.
            EntityInformationCollection.Target.AddRange(targetMetadata
                .Where(m => m.IsCustomEntity == true && !Config.Configuration.ExcludedPrefixes.Exists(prefix => m.LogicalName.StartsWith(prefix)) &&
                            m.IsBPFEntity != true && m.IsIntersect != true &&
                            Array.Exists(m.Privileges, priv => priv.PrivilegeType == PrivilegeType.Read)));

            _tracing.Trace($"{nameof(EntityInformationCollection)}.{nameof(EntityInformationCollection.Target)} - custom Entities", 5, TracingCategory.Timing, nameof(ProcessScheduler), EntityInformationCollection.Target, nameof(PreCheck));

            EntityInformationCollection.Target.AddRange(
                 targetMetadata.Where(m => m.IsBPFEntity == true));

            _tracing.Trace($"{nameof(EntityInformationCollection)}.{nameof(EntityInformationCollection.Target)} - BPF Entities", 5, TracingCategory.Timing, nameof(ProcessScheduler), EntityInformationCollection.Target, nameof(PreCheck));

            EntityInformationCollection.Target.AddRange(targetMetadata.Where(m => Config.Configuration.ExperimentalEntities.Contains(m.LogicalName)), true);
            _tracing.Trace($"{nameof(EntityInformationCollection)}.{nameof(EntityInformationCollection.Target)} - experimental Entities", 5, TracingCategory.Timing, nameof(ProcessScheduler), EntityInformationCollection.Target, nameof(PreCheck));

            // The configuration check needs both metadata arrays, so it is started only now that
            // both retrievals have finished.
            configurationCheck.SourceMetadata = sourceMetadata;
            configurationCheck.TargetMetadata = targetMetadata;
            preCheckTasks.Add(configurationCheck.Execute());

            EntityInformationCollection.Source.UpdateMetadata(sourceMetadata);
            EntityInformationCollection.Target.UpdateMetadata(targetMetadata);

            _tracing.Trace($"{nameof(EntityInformationCollection)}.Information - metadata update", 5, TracingCategory.Timing, nameof(ProcessScheduler), EntityInformationCollection.Source, nameof(PreCheck));

            // ValueConverters is a sequence of groups, flattened here so every converter in every
            // group adds its required attributes to the ExtendedAttributes of its source entity.
            foreach (var converter in Config.Configuration.ValueConverters.SelectMany(item => item))
            {
                EntityInformationCollection.Source[converter.SourceEntityName].ExtendedAttributes.AddRange(converter.RequiredAttributes);
            }

            // Compare metadata, like the configuration check, gets both arrays before it is
            // started.
            if (compareMetadata != null)
            {
                compareMetadata.SourceMetadata = sourceMetadata;
                compareMetadata.TargetMetadata = targetMetadata;

                preCheckTasks.Add(compareMetadata.Execute());
            }

            if (optionSetValueCheck != null)
            {
                preCheckTasks.Add(optionSetValueCheck.Execute());
            }

            if (stringLengthCheck != null)
            {
                preCheckTasks.Add(stringLengthCheck.Execute());
            }

            // Waits for every check, including those started before the metadata arrived.
            var preCheckResults = await Task.WhenAll(preCheckTasks);
            _tracing.Trace($"{nameof(PreCheck)} - Tasks Completed", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(PreCheck));
            _tracing.Trace("preCheckResults", 2, TracingCategory.Timing, nameof(ProcessScheduler), preCheckResults, nameof(PreCheck));
            // The lowest result across all checks counts. The run stops when the configured
            // StoppingPoint is not below that result in the enum's order. The message is picked by
            // the configured value, not by the check that produced the minimum.
            var preCheckResult = preCheckResults.Min();
            _tracing.Trace("preCheckResult", 1, TracingCategory.Timing, nameof(ProcessScheduler), preCheckResult, nameof(PreCheck));

            if (!(Config.Configuration.StoppingPoint < preCheckResult))
            {
                switch (Config.Configuration.StoppingPoint)
                {
                    case StoppingPoint.Always:
                        processEnd.ProcessFaults.Add("Planned stop after pre checks.");
                        break;
                    case StoppingPoint.OnErrors:
                        processEnd.ProcessFaults.Add("Errors occured during pre checks.");
                        break;
                    case StoppingPoint.OnWarnings:
                        processEnd.ProcessFaults.Add("Errors or warnings occured during pre checks.");
                        break;
                    default:
                        // A configured value other than the three named ones records 'Critical
                        // Error.'
                        processEnd.ProcessFaults.Add("Critical Error.");
                        break;
                }
            }
            _tracing.Trace("processEnd", 1, TracingCategory.Timing, nameof(ProcessScheduler), processEnd, nameof(PreCheck));

            _tracing.Trace($"{nameof(PreCheck)} - Completed", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(PreCheck));

            // The metadata is returned even when a stop reason has just been added.
            return (sourceMetadata, targetMetadata);
        }

        #endregion

        #region Administration

        /// <summary>
        /// Prepares the target and transfers administration records. Plug-in steps and processes
        /// are disabled and the role is updated. Team roles are set in a pre pass. Currencies,
        /// business units, teams, roles and, for newer sources, positions are created in rank
        /// groups. Team roles get a post pass, then come role privileges, users, a user update
        /// under temporary steps, and user roles. Returns the administration entity names for
        /// Create.
        /// </summary>
        private async Task<List<string>> Administration(SourceCrmConnection sourceCrm, TargetCrmConnection targetCrm, EntityMetadata[] sourceMetadata,
            EntityMetadata[] targetMetadata, Counter counter, PlugInStepManager plugInSteps)
        {
            _tracing.Trace($"{nameof(Administration)} - Init", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(Administration));

            #region Administration

            // The step clean-up task starts here and is awaited only after the fixed processes are
            // registered, so it overlaps with that setup.
            var plugInCleanUp = plugInSteps.AllStepCleanUp();

            var disablePlugInStepsProcess = new DisablePlugInStepsProcess(targetCrm);
            AddToForm(CtoStage.Administration, disablePlugInStepsProcess);

            var disableProcessesProcess = new DisableProcessesProcess(targetCrm);
            AddToForm(CtoStage.Administration, disableProcessesProcess);

            var updateCtoRole = new UpdateCtoRoleProcess(targetMetadata, targetCrm);
            AddToForm(CtoStage.Administration, updateCtoRole);

            // Team roles are set in two passes: this pre pass before the administration entities
            // and a post pass after them.
            var rolesPre = new SetTeamRoles(targetCrm, "Set Team Roles Process (Pre)");
            AddToForm(CtoStage.Administration, rolesPre);

            await plugInCleanUp;

            // Entities created here rather than in Create; the same list is returned so Create can
            // skip them.
            var administrationEntities = new List<string>
            {
                "transactioncurrency", "businessunit", "team", "role"
            };

            // position is added only when the source major version is above 6: a source reporting
            // 8.2 adds it, one reporting 6.1 does not.
            var sourceVersion = await sourceCrm.GetCrmVersion();
            if (sourceVersion.Major > 6)
            {
                administrationEntities.Add("position");
            }
            _tracing.Trace("administrationEntities", 1, TracingCategory.Timing, nameof(ProcessScheduler), administrationEntities, nameof(Administration));

            // Builds one create process per administration entity that is not excluded and has a
            // create order. When UpdateSingleEntity is null every such entity passes; when it is
            // set, only listed names pass. Rank is the entity's CreateOrder.
            var administrationProcessList = EntityInformationCollection.Source
                .Where(ei => !ei.IsExcluded && ei.CreateOrder != null &&
                             administrationEntities.Contains(ei.EntityName) &&
                             (Config.Configuration.UpdateSingleEntity?.Contains(ei.EntityName) ?? true))
                .Select(ei => new
                {
                    Rank = ei.CreateOrder.Value,
                    Process = 
                    new CreateProcess(ei.EntityName, ei.EntityName, sourceCrm, targetCrm, counter, plugInSteps, null, null, CtoStage.Administration)
                })
                .ToList();

            // Roles are transferred only if a role process was built above; the flag also gates
            // the role privilege and user role associations.
            var roleProcess = administrationProcessList.Find(process => process.Process.Name == "role");

            var transferRoles = roleProcess != null;

            if (transferRoles)
            {
                // A second role pass named 'role (inherited)' is ranked one below the first. With
                // descending order, a role rank of 5 puts this pass at 4, so it runs in a later
                // group after the first pass has finished.
                administrationProcessList.Add(new
                {
                    Rank = roleProcess.Rank - 1,
                    Process = new CreateProcess("role", "role",
                        sourceCrm, targetCrm, counter, plugInSteps, null, "role (inherited)", CtoStage.Administration)
                });
            }

            // Processes with equal rank form a group, and groups are ordered from highest rank to
            // lowest; a group runs in parallel and groups run one after another.
            var administrationProcessGroups = administrationProcessList
                .GroupBy(o => o.Rank, o => o.Process)
                .OrderByDescending(group => group.Key)
                .ToList();

            _tracing.Trace("administrationProcessGroups", 5, TracingCategory.Timing, nameof(ProcessScheduler), administrationProcessGroups, nameof(Administration));

            // Registered in run order, so the panel lists the processes as they will execute.
            administrationProcessGroups
                .SelectMany(group => group)
                .ToList()
                .ForEach(process => AddToForm(CtoStage.Administration, process));

            var rolesPost = new SetTeamRoles(targetCrm, "Set Team Roles Process (Post)");
            AddToForm(CtoStage.Administration, rolesPost);

            AssociateProcess rolePrivilegeProcess = null;

            if (transferRoles)
            {
                // First throws when the metadata has no relationship named
                // roleprivileges_association, and Start's catch then ends the run.
                var sourceRolePrivilegeRelation = sourceMetadata
                    .SelectMany(e => e.ManyToManyRelationships)
                    .First(item => item.SchemaName == "roleprivileges_association");

                var targetRolePrivilegeRelation = targetMetadata
                    .SelectMany(e => e.ManyToManyRelationships)
                    .First(item => item.SchemaName == "roleprivileges_association");

                rolePrivilegeProcess = new AssociateProcess(sourceCrm, targetCrm,
                    sourceRolePrivilegeRelation, targetRolePrivilegeRelation, counter, CtoStage.Administration);
                AddToForm(CtoStage.Administration, rolePrivilegeProcess);
            }

            // Users are always created, whatever the administration entity filter says.
            var userCreateProcess = new CreateProcess("systemuser", "systemuser", sourceCrm, targetCrm,
                counter, plugInSteps, null, null, CtoStage.Administration);
            AddToForm(CtoStage.Administration, userCreateProcess);

            UpdateProcess userUpdateProcess = null;
            // The user update is built only when business units are among the administration
            // processes of this run.
            if (administrationProcessList.Exists(process => process.Process.Name == "businessunit"))
            {
                userUpdateProcess = new UpdateProcess("systemuser", "systemuser", sourceCrm, targetCrm, counter, CtoStage.Administration);
                AddToForm(CtoStage.Administration, userUpdateProcess);
            }

            AssociateProcess userRoleProcess = null;

            // User role links need transferred roles and are skipped when systemuserroles is
            // listed in ExcludedEntities.
            if (transferRoles && !Config.Configuration.ExcludedEntities.Contains("systemuserroles"))
            {
                var sourceSystemuserRoleRelation = sourceMetadata
                    .SelectMany(e => e.ManyToManyRelationships)
                    .First(item => item.SchemaName == "systemuserroles_association");

                var targetSystemuserRoleRelation = targetMetadata
                    .SelectMany(e => e.ManyToManyRelationships)
                    .First(item => item.SchemaName == "systemuserroles_association");

                userRoleProcess = new AssociateProcess(sourceCrm, targetCrm,
                    sourceSystemuserRoleRelation, targetSystemuserRoleRelation, counter, CtoStage.Administration);
                AddToForm(CtoStage.Administration, userRoleProcess);
            }

            _tracing.Trace($"{nameof(Administration)} - Display", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(Administration));

            // Invoke waits for the UI thread to switch the panel before any administration process
            // starts.
            _formController.Invoke(new InvokeDelegate(() =>
                _formController.SetViewPanelControl(CtoStage.Administration)));

            _tracing.Trace($"{nameof(Administration)} - Start Tasks", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(Administration));

            // Disabling plug-in steps and disabling processes run together and both finish before
            // the role and record work begins.
            await Task.WhenAll(disablePlugInStepsProcess.Execute(), disableProcessesProcess.Execute());

            await updateCtoRole.Execute();

            await rolesPre.Execute();

            // Each rank group finishes before the next one starts, highest rank first.
            foreach (var administrationProcesses in administrationProcessGroups)
            {
                await Task.WhenAll(administrationProcesses.Select(process => process.Execute()));
            }

            await rolesPost.Execute();

            if (rolePrivilegeProcess != null)
            {
                await rolePrivilegeProcess.Execute();
            }

            // Users are created only after the administration entities, the post team roles pass
            // and the role privileges are done.
            await userCreateProcess.Execute();

            #endregion

            #region Administration (with PlugIn Steps)

            #region Create Steps

            _tracing.Trace($"{nameof(Administration)} - Create Plug-In Steps", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(Administration));

            // Two temporary steps are registered for the user update: one with the plug-in
            // configuration string and one scoped to systemuser. Their results are kept so the
            // steps can be removed by id afterwards.
            var administrationSteps = await Task.WhenAll(
                plugInSteps.CreateStep(CtoPlugInSteps.UpdatePhase10, null, PlugInStepManager.ConfigurationString),
                plugInSteps.CreateStep(CtoPlugInSteps.UpdatePhase20, null, "systemuser"));
            _tracing.Trace("administrationSteps", 5, TracingCategory.Timing, nameof(ProcessScheduler), administrationSteps, nameof(Administration));

            #endregion

            #region Async processes

            // When no user update was built, a completed task makes this await a no-op.
            await (userUpdateProcess?.Execute() ?? Task.CompletedTask);

            #endregion

            _tracing.Trace($"{nameof(Administration)} - Remove Plug-In Steps", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(Administration));

            // The temporary steps are removed before user roles are associated, so that
            // association runs without them.
            await Task.WhenAll(administrationSteps.Select(s => plugInSteps.StepCleanUp(s.Id)));

            await (userRoleProcess?.Execute() ?? Task.CompletedTask);

            #endregion

            _tracing.Trace($"{nameof(Administration)} - Tasks Completed", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(Administration));

            // The full list is returned even for names that produced no process, such as position
            // when no matching entity information passed the filter.
            return administrationEntities;
        }

        #endregion

        #region Create

        /// <summary>
        /// Creates records for each mapped entity pair that has a create order and is not a process
        /// flow entity. Administration entities that keep their name are skipped. Global variants
        /// of template and emailsignature and a follow-up recurring appointment process are added.
        /// Does nothing when CreateEntities is off.
        /// </summary>
        private async Task Create(SourceCrmConnection sourceCrm, TargetCrmConnection targetCrm, Counter counter,
            PlugInStepManager plugInSteps, List<string> administrationEntities)
        {
            if (!Config.Configuration.CreateEntities)
            {
                return;
            }

            _tracing.Trace($"{nameof(Create)} - Init", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(Create));

            _tracing.Trace($"{nameof(Create)} - Init Tasks", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(Create));

            // A pair is kept when its target is not an administration entity or when source and
            // target names differ. team to team is skipped because Administration handles it,
            // while another source entity mapped onto team is still created here.
            var mappedCreateEntities = (await Helpers.GetEntitiesToProcess(sourceCrm, _tracing))
                .Where(item => item.targetInformation.CreateOrder != null && !item.targetInformation.IsBpf  &&
                    (!administrationEntities.Contains(item.targetInformation.EntityName) ||
                     item.sourceInformation.EntityName != item.targetInformation.EntityName)
                        ).ToList();

            _tracing.Trace("mappedCreateEntities", 2, TracingCategory.Timing, nameof(ProcessScheduler), mappedCreateEntities.Select(item => item.sourceInformation), nameof(Create));

            _tracing.Trace("mappedCreateEntities", 2, TracingCategory.Timing, nameof(ProcessScheduler), mappedCreateEntities.Select(item => item.targetInformation), nameof(Create));

            // Each entry pairs a rank from Helpers.GetCreateOrder with its process; higher ranks
            // run first.
            var createProcesses = new List<(int rank, CtoProcess process)>();

            // The main create process of each pair gets the source entity's user-entity flag.
            createProcesses.AddRange(mappedCreateEntities.Select(item =>
            (
                rank: Helpers.GetCreateOrder(item),
                process: (CtoProcess)new CreateProcess(
                    item.sourceInformation.EntityName, item.targetInformation.EntityName, sourceCrm, targetCrm, counter, plugInSteps, item.sourceInformation.IsUserEntity, null, CtoStage.Create)
            )));

            // Same-named template and emailsignature pairs get an extra process with the name
            // argument '<name>-global', in the same rank group and with false where the main
            // process gets the user-entity flag.
            createProcesses.AddRange(mappedCreateEntities
                .Where(ei => ei.sourceInformation.EntityName == ei.targetInformation.EntityName &&
                             (ei.sourceInformation.EntityName == "template" || ei.sourceInformation.EntityName == "emailsignature"))
                .Select(ei => (
                    rank: Helpers.GetCreateOrder(ei),
                    process: (CtoProcess)new CreateProcess(ei.sourceInformation.EntityName, ei.targetInformation.EntityName, sourceCrm,
                        targetCrm, counter, plugInSteps, false, $"{ei.sourceInformation.EntityName}-global", CtoStage.Create))));

            // recurringappointmentmaster also gets a RecuringAppointmentProcess ranked one below
            // its create order, so it runs in the next group after those records are created; an
            // order of 12 puts it at 11.
            createProcesses.AddRange(mappedCreateEntities
                .Where(ei => ei.sourceInformation.EntityName == ei.targetInformation.EntityName &&
                             ei.sourceInformation.EntityName == "recurringappointmentmaster")
                .Select(ei => (
                    rank: Helpers.GetCreateOrder(ei) - 1,
                    process: (CtoProcess)new RecuringAppointmentProcess(sourceCrm, targetCrm))));

            _tracing.Trace("createProcesses", 5, TracingCategory.Timing, nameof(ProcessScheduler), createProcesses, nameof(Create));

            // Grouped as in Administration: equal ranks form a group and groups run from highest
            // to lowest.
            var createProcessList = createProcesses.GroupBy(o => o.rank, o => o.process)
                .OrderByDescending(group => group.Key)
                .ToList();

            _tracing.Trace("createProcessList", 5, TracingCategory.Timing, nameof(ProcessScheduler), createProcessList, nameof(Create));

            createProcessList
                .SelectMany(group => group)
                .ToList()
                .ForEach(process => AddToForm(CtoStage.Create, process));

            _tracing.Trace($"{nameof(Create)} - Display", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(Create));

            // Invoke waits for the panel switch before the first group starts.
            _formController.Invoke(new InvokeDelegate(() => _formController.SetViewPanelControl(CtoStage.Create)));

            _tracing.Trace($"{nameof(Create)} - Start Tasks", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(Create));

            foreach (var createProcessGroup in createProcessList)
            {
                _tracing.Trace("createProcessGroup", 5, TracingCategory.Timing, nameof(ProcessScheduler), createProcessGroup, nameof(Create));
                // Null groups are skipped, and null processes are filtered out in both modes
                // below.
                if (createProcessGroup == null) continue;
                // With SerializeEntityProcessing set, a group's processes run one at a time in
                // list order; otherwise a group runs in parallel. In both modes each group
                // finishes before the next starts.
                if (Config.Configuration.SerializeEntityProcessing == true)
                {
                    foreach (var createProcess in createProcessGroup.Where(process => process != null))
                    {
                        await createProcess.Execute();
                    }
                }
                else
                {
                    await Task.WhenAll(createProcessGroup.Where(process => process != null).Select(process => process.Execute()));
                }
            }
            _tracing.Trace($"{nameof(Create)} - Completed", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(Create));
        }
        #endregion
        #region Update

        /// <summary>
        /// Updates target records for mapped pairs that have an update order, are not process flow
        /// entities and are not marked as not updateable. Two temporary plug-in steps stay in place
        /// for the whole stage. Does nothing when UpdateEntities is off.
        /// </summary>
        private async Task Update(SourceCrmConnection sourceCrm, TargetCrmConnection targetCrm, Counter counter, PlugInStepManager plugInSteps)
        {
            if (!Config.Configuration.UpdateEntities)
            {
                return;
            }

            _tracing.Trace($"{nameof(Update)} - Init", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(Update));

            _tracing.Trace($"{nameof(Update)} - Display", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(Update));

            // Unlike Create, the panel switch is requested before the entity pairs are loaded and
            // before any process is registered.
            ClassExtensions.BeginInvoke(_formController, (Action)(() => _formController.SetViewPanelControl(CtoStage.Update)));

            var mappedUpdateEntities = (await Helpers.GetEntitiesToProcess(sourceCrm, _tracing))
                .Where(item => item.targetInformation.UpdateOrder != null && !item.targetInformation.IsBpf && !item.targetInformation.NotUpdateable)
                .ToList();

            _tracing.Trace("mappedUpdateEntities", 2, TracingCategory.Timing, nameof(ProcessScheduler), mappedUpdateEntities.Select(item => item.sourceInformation), nameof(Update));
            _tracing.Trace("mappedUpdateEntities", 2, TracingCategory.Timing, nameof(ProcessScheduler), mappedUpdateEntities.Select(item => item.targetInformation), nameof(Update));

            _tracing.Trace($"{nameof(Update)} - Create Plug-In Steps", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(Update));

            // The second step is scoped to the comma-joined target entity names, for example
            // 'account,contact' for two mappings. Both steps stay in place until every update
            // group has finished.
            var updateSteps = await Task.WhenAll(
                plugInSteps.CreateStep(CtoPlugInSteps.UpdatePhase10, null, PlugInStepManager.ConfigurationString),
                plugInSteps.CreateStep(CtoPlugInSteps.UpdatePhase20, null, string.Join(@",", mappedUpdateEntities.Select(item => item.targetInformation.EntityName))));
            _tracing.Trace("updateSteps", 5, TracingCategory.Timing, nameof(ProcessScheduler), updateSteps, nameof(Update));

            _tracing.Trace($"{nameof(Update)} - Init Tasks", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(Update));

            var updateProcesses = new List<(int rank, CtoProcess process)>();

            // User entities get an UpdateUserEntityProcess built from the source entity name only;
            // all other pairs get an UpdateProcess with both names.
            updateProcesses.AddRange(mappedUpdateEntities
                .Where(ei => ei.targetInformation.IsUserEntity)
                .Select(ei => (
                    Helpers.GetUpdateOrder(ei),
                    (CtoProcess)new UpdateUserEntityProcess(ei.sourceInformation.EntityName, sourceCrm, targetCrm, counter))));

            updateProcesses.AddRange(mappedUpdateEntities.Where(
                    ei => !ei.targetInformation.IsUserEntity)
                .Select(ei => (
                    Helpers.GetUpdateOrder(ei),
                    (CtoProcess)new UpdateProcess(ei.sourceInformation.EntityName, ei.targetInformation.EntityName,
                        sourceCrm, targetCrm, counter, CtoStage.Update)))
                .ToList());

            // Same-named template and emailsignature pairs get a second UpdateProcess with the
            // same arguments and rank, so both land in one group.
            updateProcesses.AddRange(mappedUpdateEntities
                .Where(ei => ei.sourceInformation.EntityName == ei.targetInformation.EntityName &&
                             (ei.sourceInformation.EntityName == "template" || ei.sourceInformation.EntityName == "emailsignature"))
                .Select(ei => (
                    Helpers.GetUpdateOrder(ei),
                    (CtoProcess)new UpdateProcess(ei.sourceInformation.EntityName, ei.targetInformation.EntityName,
                        sourceCrm, targetCrm, counter, CtoStage.Update)))
                .ToList());

            _tracing.Trace("updateProcesses", 5, TracingCategory.Timing, nameof(ProcessScheduler), updateProcesses, nameof(Update));

            // Groups run from highest update rank to lowest, as in Create.
            var updateTasks = updateProcesses
                .GroupBy(o => o.rank, o => o.process)
                .OrderByDescending(group => group.Key)
                .ToList();

            updateTasks
                .SelectMany(group => group)
                .ToList()
                .ForEach(process => AddToForm(CtoStage.Update, process));

            _tracing.Trace($"{nameof(Update)} - Start Tasks", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(Update));

            foreach (var updateGroup in updateTasks)
            {
                _tracing.Trace("updateGroup", 5, TracingCategory.Timing, nameof(ProcessScheduler), updateGroup, nameof(Update));
                if (updateGroup == null) continue;
                // SerializeEntityProcessing switches a group between one-at-a-time and parallel
                // execution, as in Create.
                if(Config.Configuration.SerializeEntityProcessing == true)
                {
                    foreach (var updateProcess in updateGroup)
                    {
                        await updateProcess.Execute();
                    }
                }
                else
                {
                    await Task.WhenAll(updateGroup.Where(process => process != null).Select(process => process.Execute()));
                }

            }

            _tracing.Trace($"{nameof(Update)} - Remove Plug-In Steps", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(Update));

            // Both temporary steps are removed after the last group completes.
            await Task.WhenAll(updateSteps.Select(s => plugInSteps.StepCleanUp(s.Id)));

            _tracing.Trace($"{nameof(Update)} - Completed", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(Update));

        }

        #endregion

        #region Associate

        /// <summary>
        /// Transfers many-to-many links. It picks source relationships whose two ends are usable
        /// entities and pairs each with target relationships, by configured mapping or by equal
        /// schema name. One process per pair then runs in rank groups. Does nothing when
        /// AssociateRelationships is off.
        /// </summary>
        private async Task Associate(SourceCrmConnection sourceCrm, TargetCrmConnection targetCrm, EntityMetadata[] sourceMetadata,
            EntityMetadata[] targetMetadata, Counter counter)
        {
            if (!Config.Configuration.AssociateRelationships)
            {
                return;
            }

            _tracing.Trace($"{nameof(Associate)} - Init", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(Associate));

            // Usable ends are source entity infos that are not excluded, not in SkipEntities and
            // not experimental, plus every configured experimental entity name, with duplicates
            // removed. A null entry fails the IsExcluded == false test and is left out.
            var viableSourceEntities = EntityInformationCollection.Source
                .Where(s => s?.IsExcluded == false && !Config.Configuration.SkipEntities.Contains(s.EntityName) && !s.IsExperimental)
                .Select(s => s.EntityName)
                .Concat(Config.Configuration.ExperimentalEntities)
                .Distinct()
                .ToList();

            _tracing.Trace("viableSourceEntities", 5, TracingCategory.Timing, nameof(ProcessScheduler), viableSourceEntities, nameof(Associate));

            // A relationship is kept when both its ends are usable and its intersect entity is not
            // in ExcludedEntities. That intersect entity must also be unknown to the source
            // collection or not excluded there, and pass the single-entity filter, which lets
            // everything through when null.
            var sourceRelationshipMetadata = sourceMetadata
                .SelectMany(e => e.ManyToManyRelationships)
                .Distinct(new RelationshipComparer())
                .Where(r => viableSourceEntities.Contains(r.Entity1LogicalName) &&
                            viableSourceEntities.Contains(r.Entity2LogicalName) &&
                            !Config.Configuration.ExcludedEntities.Contains(r.IntersectEntityName) &&
                            (!EntityInformationCollection.Source.Contains(r.IntersectEntityName) || !EntityInformationCollection.Source[r.IntersectEntityName].IsExcluded) &&
                            (Config.Configuration.UpdateSingleEntity?.Contains(r.IntersectEntityName) ?? true))
                .ToList();

            // Target relationships are keyed by lower-cased schema name, and the lookups below
            // compare keys case-sensitively, so a configured target name matches only when written
            // in lower case.
            var targetRelationshipMetadata = targetMetadata
                .SelectMany(e => e.ManyToManyRelationships)
                .Distinct(new RelationshipComparer())
                .ToDictionary(item => item.SchemaName.ToLowerInvariant(), item => item);

            var mappedRelationShips = new List<(ManyToManyRelationshipMetadata sourceRelationShip, ManyToManyRelationshipMetadata targetRelationShip)>();

            foreach (var sourceRelationShip in sourceRelationshipMetadata)
            {
                var sourceRelationShipName = sourceRelationShip.SchemaName.ToLowerInvariant();
                // A configured mapping replaces the name match and can fan one source relationship
                // out to several target relationships; target names that are not found are traced
                // and skipped.
                if (Config.Configuration.RelationShipMappings.Contains(sourceRelationShipName))
                {
                    foreach (var targetRelationShipName in Config.Configuration.RelationShipMappings[sourceRelationShipName])
                    {
                        if (targetRelationshipMetadata.TryGetValue(targetRelationShipName, out var targetRelationShip))
                        {
                            mappedRelationShips.Add((sourceRelationShip, targetRelationShip));
                        }
                        else
                        {
                            _tracing.Trace("Mapped RelationShip not found -> skipping.", 1, TracingCategory.Error, nameof(ProcessScheduler), null, nameof(Associate));
                        }
                    }
                }
                else
                {
                    // Without a mapping, the target relationship must have the same schema name,
                    // compared in lower case.
                    if (targetRelationshipMetadata.TryGetValue(sourceRelationShipName, out var targetRelationShip))
                    {
                        mappedRelationShips.Add((sourceRelationShip, targetRelationShip));
                    }
                    else
                    {
                        _tracing.Trace("Unmapped RelationShip not found -> skipping.", 1, TracingCategory.Error, nameof(ProcessScheduler), null, nameof(Associate));
                    }
                }
            }
            var associateProcesses = new List<(int rank, CtoProcess process)>();
            var hasListMemberProcess = false;

            foreach(var (sourceRelationShip, targetRelationShip) in mappedRelationShips)
            {
                // The choice depends on the intersect entity names of both sides.
                switch (sourceRelationShip.IntersectEntityName, targetRelationShip.IntersectEntityName)
                {
                    // Only the first listmember-to-listmember pair creates an AddListMemberProcess
                    // at rank 0; later such pairs are skipped by continuing the loop.
                    case ("listmember", "listmember"):
                        if(hasListMemberProcess)
                            continue;
                        associateProcesses.Add((0, new AddListMemberProcess(sourceCrm, targetCrm, sourceRelationShip, counter)));
                        hasListMemberProcess = true;
                        break;
                    default:
                        // Other pairs take their rank from Helpers.GetAssociateRank on the source
                        // relationship.
                        associateProcesses.Add((Helpers.GetAssociateRank(sourceRelationShip),
                            new AssociateProcess(sourceCrm, targetCrm, sourceRelationShip, targetRelationShip, counter, CtoStage.Associate)));
                        break;
                }
            }

            // Record team membership is added at rank 0 whenever the source metadata contains
            // teamtemplate.
            if (Array.Exists(sourceMetadata, s => s.LogicalName == "teamtemplate"))
            {
                associateProcesses.Add((0,
                    new AddToRecordTeamProcess(sourceCrm, targetCrm)
                ));
            }

            _tracing.Trace("associateProcesses", 5, TracingCategory.Timing, nameof(ProcessScheduler), associateProcesses, nameof(Associate));

            // Sorted from highest rank to lowest. The lookup below keeps the order in which keys
            // first appear, so its groups also run highest rank first.
            var orderedAssociateproceses =
                associateProcesses.OrderByDescending(item => item.rank)
                    .ToList();

            _tracing.Trace("associateProcesses", 5, TracingCategory.Timing, nameof(ProcessScheduler), associateProcesses, nameof(Associate));


            // Registered in rank order, which matches the run order.
            orderedAssociateproceses.ForEach(process => AddToForm(CtoStage.Associate, process.process));

            _tracing.Trace($"{nameof(Associate)} - Display", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(Associate));

            ClassExtensions.BeginInvoke(_formController, (Action)(() => _formController.SetViewPanelControl(CtoStage.Associate)));

            _tracing.Trace($"{nameof(Associate)} - Start Tasks", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(Associate));

            // Each rank group runs in parallel and finishes before the next; this stage has no
            // serialized mode.
            foreach (var group in orderedAssociateproceses.ToLookup(item => item.rank, item => item.process))
            {
                await Task.WhenAll(group.Select(process => process.Execute()));
            }

            _tracing.Trace($"{nameof(Associate)} - Completed", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(Associate));
        }

        #endregion

        #region BPF

        /// <summary>
        /// Transfers business process flow instances for process flow entities that are not
        /// excluded and not experimental. Source and target flow definitions are paired through the
        /// flow entity names, with temporary plug-in steps in place while instances are processed.
        /// Does nothing when TransferBpfInstancess is off.
        /// </summary>
        private async Task BusinessProcessFlow(SourceCrmConnection sourceCrm, TargetCrmConnection targetCrm, Counter counter, PlugInStepManager plugInSteps)
        {
            if (!Config.Configuration.TransferBpfInstancess)
            {
                return;
            }

            _tracing.Trace($"BPF - Init", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(BusinessProcessFlow));

            _tracing.Trace("BPF - Display", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(BusinessProcessFlow));

            ClassExtensions.BeginInvoke(_formController, (Action)(() => _formController.SetViewPanelControl(CtoStage.Bpf)));

            var sourceBpfEntityNames = EntityInformationCollection.Source
                .Where(ei => ei.IsExcluded == false && !ei.IsExperimental && ei.IsBpf)
                .Select(item => item.EntityName)
                .ToList();

            // Here a null or empty UpdateSingleEntity applies no filter; only a non-empty list
            // narrows the names.
            if (Config.Configuration.UpdateSingleEntity?.Any() == true)
                sourceBpfEntityNames = sourceBpfEntityNames
                    .Where(entityName => Config.Configuration.UpdateSingleEntity.Contains(entityName))
                    .ToList();

            _tracing.Trace("sourceBpfEntityNames", 5, TracingCategory.Timing, nameof(ProcessScheduler), sourceBpfEntityNames, nameof(BusinessProcessFlow));

            // Each source flow entity expands to every target name MapEntity returns, so one
            // source mapped to two targets yields two pairs.
            var entityMappings =
                sourceBpfEntityNames.SelectMany(sourceEntityName =>
                    Config.Configuration.MapEntity(sourceEntityName)
                        .Select(targetEntityName => (sourceEntityName: sourceEntityName, targetEntityName: targetEntityName)))
                    .ToList();
            _tracing.Trace("entityMappings", 5, TracingCategory.Timing, nameof(ProcessScheduler), entityMappings, nameof(BusinessProcessFlow));

            // With no pairs, no query is sent and no step is created.
            if (entityMappings.Any())
            {
                // Loads the flow definitions for the source names and drops records without
                // primaryentity. The rest are keyed by uniquename, and that key is later looked up
                // with the flow entity name. ToDictionary throws if two records share a
                // uniquename.
                var sourceBpfWorkflows = (await sourceCrm.RetrieveRecords(
                        await QueryGenerator.Generator.GetQuery(QueryType.FindBpfProcess,
                            entityMappings.Select(info => info.sourceEntityName).ToArray())))
                    .Where(record => record.Contains("primaryentity"))
                    .Select(record => new BpfInfo
                    {
                        BpfEntityName = record.GetAttributeValue<string>("uniquename"),
                        PrimaryEntityName = record.GetAttributeValue<string>("primaryentity"),
                        WorkflowReference = record.ToEntityReference()
                    })
                    .ToDictionary(item => item.BpfEntityName, item => item);

                _tracing.Trace("sourceBpfWorkflows", 5, TracingCategory.Timing, nameof(ProcessScheduler), sourceBpfWorkflows, nameof(BusinessProcessFlow));

                // Same lookup on the target side, using the mapped target names.
                var targetBpfWorkflows = (await targetCrm.RetrieveRecords(
                        await QueryGenerator.Generator.GetQuery(QueryType.FindBpfProcess,
                            entityMappings.Select(info => info.targetEntityName).ToArray())))
                    .Where(record => record.Contains("primaryentity"))
                    .Select(record => new BpfInfo
                    {
                        BpfEntityName = record.GetAttributeValue<string>("uniquename"),
                        PrimaryEntityName = record.GetAttributeValue<string>("primaryentity"),
                        WorkflowReference = record.ToEntityReference()
                    })
                    .ToDictionary(item => item.BpfEntityName, item => item);
                _tracing.Trace("targetBpfWorkflows", 5, TracingCategory.Timing, nameof(ProcessScheduler), targetBpfWorkflows, nameof(BusinessProcessFlow));

                // The second step is scoped to the source flow entity names plus the primary
                // entities of the target flows, without duplicates.
                var plugInEntityNames =
                    sourceBpfEntityNames.Concat(targetBpfWorkflows.Values.Select(item => item.PrimaryEntityName))
                        .Distinct()
                        .ToList();

                _tracing.Trace("plugInEntityNames", 5, TracingCategory.Timing, nameof(ProcessScheduler), plugInEntityNames, nameof(BusinessProcessFlow));

                _tracing.Trace("BPF - Create Plug-In Steps", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(BusinessProcessFlow));

                var bpfPlugInSteps = await Task.WhenAll(
                    plugInSteps.CreateStep(CtoPlugInSteps.UpdatePhase10, null, PlugInStepManager.ConfigurationString),
                    plugInSteps.CreateStep(CtoPlugInSteps.UpdatePhase20, null, string.Join(@",", plugInEntityNames)));
                _tracing.Trace("bpfPlugInSteps", 5, TracingCategory.Timing, nameof(ProcessScheduler), bpfPlugInSteps, nameof(BusinessProcessFlow));

                // A pair gets a process only when both its source and target flow definitions were
                // found; other pairs are dropped without a trace entry.
                var bpfProcesses = entityMappings
                    .Where(mapping =>
                        sourceBpfWorkflows.ContainsKey(mapping.sourceEntityName) &&
                        targetBpfWorkflows.ContainsKey(mapping.targetEntityName))
                    .Select(item =>
                        new BusinessProcessFlowInstanceProcess(sourceBpfWorkflows[item.sourceEntityName],
                            targetBpfWorkflows[item.targetEntityName], sourceCrm, targetCrm, counter))
                    .ToList();

                _tracing.Trace("bpfProcesses", 5, TracingCategory.Timing, nameof(ProcessScheduler), bpfProcesses, nameof(BusinessProcessFlow));

                bpfProcesses.ForEach(process => AddToForm(CtoStage.Bpf, process));

                _tracing.Trace("BPF - Start Tasks", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(BusinessProcessFlow));

                // Flows run one at a time, in list order.
                foreach (var process in bpfProcesses)
                {
                    // The continuation turns a fault into trace entries, tracker alerts and error
                    // log entries and marks every inner exception as handled. A failing flow
                    // therefore does not stop the loop or the run. Only a faulted flow has its
                    // status set to Finished here; other outcomes return early.
                    await process.Execute()
                        .ContinueWith(task =>
                        {
                            if (!task.IsFaulted) return;

                            task.Exception?.Flatten().Handle(innerException =>
                            {
                                var message = innerException.Message;

                                _tracing.Trace(message, 1, TracingCategory.Error, process.Name, innerException, nameof(BusinessProcessFlow));

                                process.EntityProgressTracker.Alert(message);

                                ErrorLog.AddError(new CtoError(innerException)
                                {
                                    RequestName = process.Name
                                });

                                return true;
                            });

                            process.EntityProgressTracker.Status = ProcessStatus.Finished;
                        });
                }

                _tracing.Trace("BPF - Tasks Completed", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(BusinessProcessFlow));

                _tracing.Trace("BPF - Remove Plug-In Steps", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(BusinessProcessFlow));

                // Both temporary steps are removed after the last flow.
                await Task.WhenAll(bpfPlugInSteps.Select(s => plugInSteps.StepCleanUp(s.Id)));
            }

            _tracing.Trace("BPF - Completed", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(BusinessProcessFlow));
        }

        #endregion

        #region Close

        /// <summary>
        /// Closes source entities that carry close information. Each gets a close process, a
        /// resolution update when needed, and a resolution clean-up, ranked so they run in that
        /// order. Does nothing when CreateResolutions is off.
        /// </summary>
        private async Task Close(SourceCrmConnection sourceCrm, TargetCrmConnection targetCrm, Counter counter, PlugInStepManager plugInSteps)
        {
            if (!Config.Configuration.CreateResolutions)
            {
                return;
            }

            _tracing.Trace($"{nameof(Close)} - Init", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(Close));

            // An entity qualifies when it is not excluded and has close information and a close
            // order. It must pass the single-entity filter on its own name or on
            // CloseInformation.KeyEntity. It must also be unmapped or have its own name among its
            // mapped targets.
            var closingProcesses = EntityInformationCollection.Source
                .Where(ei => !ei.IsExcluded &&
                             ei.CloseInformation != null && ei.CloseOrder != null &&
                             (Config.Configuration.UpdateSingleEntity == null ||
                              Config.Configuration.UpdateSingleEntity.Contains(ei.EntityName) ||
                              Config.Configuration.UpdateSingleEntity.Contains(ei.CloseInformation.KeyEntity)) &&
                             (!Config.Configuration.EntityMappings.Contains(ei.EntityName) ||
                              Config.Configuration.EntityMappings[ei.EntityName].Contains(ei.EntityName)))
                .SelectMany(ei =>
                {
                    // Ranks step down from CloseOrder: the close at the order itself, the
                    // resolution update one below, the clean-up two below, so an order of 10 gives
                    // 10, 9 and 8.
                    var processes = new List<(int, CtoProcess)>
                    {
                        (
                            ei.CloseOrder.Value,
                            new CloseProcess(sourceCrm, targetCrm, ei.CloseInformation, counter, plugInSteps)
                        )
                    };


                    // The resolution update exists only when NeedCloseModified is set; otherwise
                    // this entity has nothing at order minus one.
                    if (ei.CloseInformation.NeedCloseModified)
                    {
                        processes.Add((
                            ei.CloseOrder.Value - 1,
                            new UpdateResolutionsProcess(sourceCrm, targetCrm, ei.CloseInformation, counter, plugInSteps)
                        ));
                    }

                    processes.Add((
                        ei.CloseOrder.Value - 2,
                        new CleanupResolutionsProcess(sourceCrm, targetCrm, ei.CloseInformation, counter)
                    ));

                    return processes;
                })
                .GroupBy(item => item.Item1, item => item.Item2)
                .OrderByDescending(item => item.Key)
                .ToList();
                _tracing.Trace("closingProcesses", 5, TracingCategory.Timing, nameof(ProcessScheduler), closingProcesses, nameof(Close));

            foreach (var closingProcess in closingProcesses.SelectMany(item => item))
            {
                AddToForm(CtoStage.Close, closingProcess);
            }

            _tracing.Trace($"{nameof(Close)} - Display", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(Close));

            ClassExtensions.BeginInvoke(_formController, (Action)(() => _formController.SetViewPanelControl(CtoStage.Close)));

            _tracing.Trace($"{nameof(Close)} - Start Tasks", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(Close));

            // Groups run highest rank first. Ranks from different entities merge, so one entity's
            // clean-up at rank 8 can run in parallel with another entity's close at rank 8.
            foreach (var closeGrouping in closingProcesses)
            {
                _tracing.Trace("closeGrouping", 5, TracingCategory.Timing, nameof(ProcessScheduler), closeGrouping, nameof(Close));
                // Each continuation traces a faulted process and completes normally, so a failed
                // close does not stop later groups; a null process contributes a completed task.
                await Task.WhenAll(closeGrouping.Select(process => process?.Execute().ContinueWith(task =>
                {
                    if (task.IsFaulted)
                    {
                        _tracing.Trace(task.Exception?.Message, 1, TracingCategory.Error, process.Name, task.Exception, nameof(Close));
                    }
                }) ?? Task.CompletedTask));
            }

            _tracing.Trace($"{nameof(Close)} - Completed", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(Close));
        }

        #endregion

        #region Finish

        /// <summary>
        /// Final stage. It removes team roles and, when configured, deletes and shares records.
        /// Only after that does it run the enable processes for plug-in steps and processes, which
        /// pair with the disable processes from Administration.
        /// </summary>
        private async Task Finish(SourceCrmConnection sourceCrm, TargetCrmConnection targetCrm, Counter counter)
        {
            _tracing.Trace($"{nameof(Finish)} - Init", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(Finish));

            var removeRoles = new RemoveTeamRoles(targetCrm);
            AddToForm(CtoStage.Finish, removeRoles);

            DeleteRecordsProcess deleteRecords = null;
            // The delete and share processes are built only when their configuration switches are
            // on.
            if (Config.Configuration.DeleteRecords)
            {
                deleteRecords = new DeleteRecordsProcess(sourceCrm, targetCrm);
                AddToForm(CtoStage.Finish, deleteRecords);
            }

            ShareRecordsProcess shareRecordsProcess = null;
            if (Config.Configuration.TransferShareRecords)
            {
                shareRecordsProcess = new ShareRecordsProcess(sourceCrm, targetCrm, counter);
                AddToForm(CtoStage.Finish, shareRecordsProcess);
            }

            var enablePlugInStepsProcess = new EnablePlugInStepsProcess(targetCrm);
            AddToForm(CtoStage.Finish, enablePlugInStepsProcess);

            var enableProcessesProcess = new EnableProcessesProcess(targetCrm);
            AddToForm(CtoStage.Finish, enableProcessesProcess);

            _tracing.Trace($"{nameof(Finish)} - Display", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(Finish));

            ClassExtensions.BeginInvoke(_formController, (Action)(() => _formController.SetViewPanelControl(CtoStage.Finish)));        

            // Team role removal always runs; deletion and sharing join it in parallel when they
            // are configured.
            List<Task> finishTasks = new List<Task>
            {
                removeRoles.Execute()
            };

            if (Config.Configuration.DeleteRecords && deleteRecords != null)
            {
                finishTasks.Add(deleteRecords.Execute());
            }

            if (Config.Configuration.TransferShareRecords && shareRecordsProcess != null)
            {
                finishTasks.Add(shareRecordsProcess.Execute());
            }

            // Plug-in steps and processes are enabled only after role removal, deletion and
            // sharing have all finished, and the two enable processes run together.
            await Task.WhenAll(finishTasks);
            await Task.WhenAll(enablePlugInStepsProcess.Execute(), enableProcessesProcess.Execute());
            _tracing.Trace($"{nameof(Finish)} - Completed", 1, TracingCategory.Timing, nameof(ProcessScheduler), null, nameof(Finish));
        }

        #endregion

        #region General Methods
        /// <summary>
        /// Adds a process's tracker control to the panel for the given stage through
        /// ClassExtensions.BeginInvoke on that panel control. If the panel is not a ProcessControl,
        /// nothing is shown, but the process is still executed by its stage.
        /// </summary>
        private void AddToForm(CtoStage panel, ProcessBase process)
        {
            var control = _formController.Panels[panel] as ProcessControl;

            if (control == null) return;

            ClassExtensions.BeginInvoke(control, (Action)(() => control.AddEntityTrackerControl(process.EntityProgressTracker.Control)));
        }

        #endregion
    }
}
