using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CrmToOnline.Connection;
using CrmToOnline.OrganizationService;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Xunit;

namespace CrmToOnline.Tests
{
    /// <summary>How the batch handler reports faulted requests and batches.</summary>
    public class BatchRuleTests
    {
        [Fact]
        public async Task FaultedRequestsOfABatchAreReportedWithTheirRecords()
        {
            var (_, target) = await Harness.LoginBoth("rules-batch");
            var tracker = new EntityProgressTracker("Batch rules");
            // the alerts go to the tracker's window
            Harness.OnUi(() => tracker.Control.Handle);
            var created = new Entity("account", Guid.NewGuid()) { ["name"] = "Created" };
            var contact = new EntityReference("contact", Guid.NewGuid());
            var completed = new List<BatchCompletedEventArgs>();

            // The retry handler always answers false, so a batch that fails as a whole is never
            // sent again. A batch size of 10 keeps both requests in one batch.
            using (var handler = new BatchHandler(CtoStage.Create, "Rules", target.GetConnection<TargetCrmConnection>(), (sender, args) => Task.FromResult(false), batchSize: 10))
            {
                handler.BatchCompleted += new BatchCompletedHandlerFactory(CsvTracing.Create(CtoStage.Create, "BatchRuleTests"), "Rules").GetErrorHandler(tracker);
                handler.BatchCompleted += (sender, args) => completed.Add(args);
                // The contact becomes the related item of the account's requests, and the refused
                // response reports it below.
                handler.AddRelatedReference(created.ToEntityReference(), contact);
                // the second create of the same id is refused by the organization
                await handler.AddRangeAsync(new OrganizationRequest[] { new CreateRequest { Target = created }, new CreateRequest { Target = created } });
                // Two requests stay under the batch size, so nothing is sent before Finish sends
                // the one batch.
                await handler.Finish();
            }

            // Both requests went out in one batch, so exactly one BatchCompleted is raised, with
            // the good and the refused request together.
            var batch = Assert.Single(completed);
            Assert.True(batch.HasFault);
            // one response per request, in order: the answer of the first, the fault of the second with its records
            Assert.Equal(created.Id, ((CreateResponse)batch.Responses[0].Response).id);
            Assert.True(batch.Responses[0].Fault == null);
            var refused = batch.Responses[1];
            Assert.Equal(("Create", $"account {created.Id}", $"contact {contact.Id}"), (refused.RequestName, MappingRuleTests.Name(refused.ItemReference), MappingRuleTests.Name(refused.RelatedItemReference)));
            Assert.Contains("duplicate", refused.Fault.Message);
            // only the fault goes to the error list
            Assert.Equal($"Create of account with id {created.Id}: {refused.Fault.Message}", ErrorLog.GetErrors("Create"));
        }

        [Fact]
        public async Task ABatchThatFailsAsAWholeIsRetriedAsTheRetryHandlerSays()
        {
            // an organization that does not answer: every batch sent to it fails as a whole
            var login = new ServiceLogin("http://localhost/rules-unreachable/target") { SingleAccount = new CrmClientSecretCredentials { ClientId = "cto", ClientSecret = "secret" } };
            // The login fails, yet the handler is still built on its connection, so every batch
            // sent faults.
            Assert.False(await login.TryLogin());
            var request = new CreateRequest { Target = new Entity("account", Guid.NewGuid()) };
            var asked = new List<RetryBatchExecutionEventArgs>();
            var completed = 0;

            using (var handler = new BatchHandler(CtoStage.Create, "Rules", login.GetConnection<TargetCrmConnection>(), (sender, args) =>
                   {
                       asked.Add((RetryBatchExecutionEventArgs)args);
                       // The retry counts run 1 and 2. The first failure answers true and the
                       // batch is sent again; the second answers false and the handler gives up.
                       return Task.FromResult(args.RetryCount < 2);
                   }, batchSize: 10))
            {
                handler.BatchCompleted += (sender, args) => completed++;
                await handler.AddAsync(request);

                // sent again after the first failure, given up after the second: the handler is faulted from then on
                var faulted = await Assert.ThrowsAsync<BatchFaultedException>(() => handler.Finish());
                Assert.Equal(new[] { 1, 2 }, asked.Select(args => args.RetryCount));
                Assert.True(asked.All(args => args.RequestCollection.Single() == request));
                Assert.Same(asked.Last().Exception, faulted.InnerException);
                // Once faulted, the handler refuses new requests as well, not only the batch that
                // failed.
                await Assert.ThrowsAsync<BatchFaultedException>(() => handler.AddAsync(request));
            }
            // A batch the handler gives up on raises no BatchCompleted.
            Assert.Equal(0, completed);
        }
    }
}
