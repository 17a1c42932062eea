using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using CrmToOnline.Connection;
using CrmToOnline.InformationEntities;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace CrmToOnline.Tests
{
    /// <summary>
    ///     Runs the stages of <see cref="ProcessScheduler" /> one after the other, as its Start does, on a fresh pair of
    ///     sample organizations. The tests begin behind the licence check: the pre-check's faults (the refused licence)
    ///     are kept in <see cref="PreCheckEnd" /> and do not stop the stages the test asks for.
    /// </summary>
    internal sealed class StageRun : IDisposable
    {
        /// <summary>
        /// The scheduler's stages are its own instance methods, so every stage of this run is
        /// invoked on this one instance.
        /// </summary>
        private readonly ProcessScheduler _scheduler = new ProcessScheduler(Harness.Form);
        private EntityMetadata[] _sourceMetadata, _targetMetadata;
        private List<string> _administrationEntities = new List<string>();

        public SourceCrmConnection Source { get; private set; }
        public TargetCrmConnection Target { get; private set; }
        public PlugInStepManager PlugInSteps { get; private set; }
        public Counter Counter { get; private set; }
        public ProcessEndInformation PreCheckEnd { get; } = new ProcessEndInformation();
        public (EntityMetadata[] source, EntityMetadata[] target) Metadata => (_sourceMetadata, _targetMetadata);

        /// <summary>Logs in to a fresh pair of organizations and runs the pre-check.</summary>
        public static async Task<StageRun> PreCheckAsync(string name)
        {
            var (sourceLogin, targetLogin) = await Harness.LoginBoth(name);
            var run = new StageRun
            {
                Source = sourceLogin.GetConnection<SourceCrmConnection>(),
                Target = targetLogin.GetConnection<TargetCrmConnection>()
            };
            // The plug-in step manager is built before the pre-check because the pre-check and
            // several later stages are given this same instance.
            run.PlugInSteps = new PlugInStepManager(run.Target);
            (run._sourceMetadata, run._targetMetadata) = await run.Invoke<(EntityMetadata[], EntityMetadata[])>("PreCheck", run.Source, run.Target, run.PreCheckEnd, run.PlugInSteps);
            run.Counter = new Counter();
            return run;
        }

        /// <summary>Runs the stages up to and with <paramref name="last" />, in the order of ProcessScheduler.Start.</summary>
        public async Task<StageRun> Through(CtoStage last)
        {
            // Administration always runs, whatever the last stage, because its entity list is an
            // argument of Create.
            _administrationEntities = await Invoke<List<string>>("Administration", Source, Target, _sourceMetadata, _targetMetadata, Counter, PlugInSteps);
            if (last == CtoStage.Administration) return this;
            await Invoke<object>("Create", Source, Target, Counter, PlugInSteps, _administrationEntities);
            // The mapping Create built is saved before Associate runs, and before a test reads it.
            await RecordMappingCollection.Mapping.SaveMapping();
            if (last == CtoStage.Create) return this;
            await Invoke<object>("Associate", Source, Target, _sourceMetadata, _targetMetadata, Counter);
            if (last == CtoStage.Associate) return this;
            await Update();
            if (last == CtoStage.Update) return this;
            // BusinessProcessFlow and Close always run together. Any value of last not checked
            // here runs every stage through Finish.
            await Invoke<object>("BusinessProcessFlow", Source, Target, Counter, PlugInSteps);
            await Invoke<object>("Close", Source, Target, Counter, PlugInSteps);
            if (last == CtoStage.Close) return this;
            await Invoke<object>("Finish", Source, Target, Counter);
            return this;
        }

        /// <summary>
        /// Update is public so a test can run it a second time after changing the source.
        /// </summary>
        public Task Update() => Invoke<object>("Update", Source, Target, Counter, PlugInSteps);

        private async Task<T> Invoke<T>(string stage, params object[] arguments)
        {
            // Stages are looked up by name among non-public instance methods. The arguments must
            // match the method's parameters in number, order and type.
            var task = (Task)typeof(ProcessScheduler).GetMethod(stage, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_scheduler, arguments);
            await task;
            // When the task has no Result property, or its value is not a T, default(T) is
            // returned. The stages whose value is ignored are invoked with object.
            return task.GetType().GetProperty("Result")?.GetValue(task) is T result ? result : default;
        }

        /// <summary>The records of an entity in an organization, read through the program's own connection.</summary>
        public static Task<List<Entity>> Records(CrmConnection connection, string entityName, params string[] columns) =>
            connection.RetrieveRecords(new QueryExpression(entityName) { ColumnSet = columns.Length == 0 ? new ColumnSet(true) : new ColumnSet(columns) });

        /// <summary>
        /// Counter is null until the pre-check has finished, hence the null check.
        /// </summary>
        public void Dispose() => Counter?.Dispose();
    }
}
