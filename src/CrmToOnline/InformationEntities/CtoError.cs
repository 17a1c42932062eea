/*
 * Holds one migration error, built from a failed request response, an exception or a plain
 * message. It renders the error as a semicolon-separated CSV row or as a one-line summary.
 */
using System;
using System.ServiceModel;
using System.Text;
using System.Threading.Tasks;
using CrmToOnline.OrganizationService;
using Microsoft.Xrm.Sdk;

namespace CrmToOnline.InformationEntities
{
    public class CtoError
    {
        #region Properties

        public DateTime TimeStamp { get; set; }

        public string RequestName { get; set; }

        public EntityReference ItemReference { get; set; }

        public EntityReference RelatedItemReference { get; set; }

        public string ErrorMessage { get; set; }

        public string TraceText { get; set; }

        #endregion

        public CtoError(ResponseTupel responseTupel)
        {
            RequestName = responseTupel.RequestName;
            ItemReference = responseTupel.ItemReference;
            RelatedItemReference = responseTupel.RelatedItemReference;
            // An explicit message on the response takes precedence over the fault's message.
            ErrorMessage = responseTupel.ErrorMessage ?? responseTupel.Fault?.Message;
            TraceText = responseTupel.Fault?.TraceText;
            TimeStamp = responseTupel.TimeStamp;
        }

        public CtoError(Exception ex)
        {
            // For an organization service fault, the server's detail message, trace text and
            // timestamp are used. Any other exception supplies its own message, its stack trace
            // and the local time. In both cases RequestName and the references stay null.
            var fault = ex as FaultException<OrganizationServiceFault>;
            if (fault != null)
            {
                ErrorMessage = fault.Detail.Message;
                TraceText = fault.Detail.TraceText;
                TimeStamp = fault.Detail.Timestamp;
            }
            else
            {
                ErrorMessage = ex.Message;
                TimeStamp = DateTime.Now;
                TraceText = ex.StackTrace;
            }
        }

        public CtoError(string errorMessage)
        {
            // Sets only the time and message; trace, request name and references stay null.
            TimeStamp = DateTime.Now;
            ErrorMessage = errorMessage;
        }

        public async Task<string> ToCsv()
        {
            var links = new StringBuilder();
            // Links for both references go into one builder and are written as a single CSV field.
            await Helpers.GetLinks(ItemReference, Direction.All, links);
            await Helpers.GetLinks(RelatedItemReference, Direction.All, links);
            // Writes seven quoted fields in fixed order: timestamp, request, entity name, id in
            // braced GUID form, links, message and trace. A null ItemReference leaves its name and
            // id fields empty.
            return
                $@"""{
                        TimeStamp
                    }"";""{
                        RequestName
                    }"";""{
                        ItemReference?.LogicalName
                    }"";""{
                        ItemReference?.Id:B}"";""{
                        links
                    }"";""{
                        ErrorMessage
                    }"";""{
                        TraceText
                    }""";
        }

        public override string ToString()
        {
            // Example: request Create on account with id g and message X gives "Create of account
            // with id g: X". Without a reference it gives just "Create: X".
            return RequestName + (ItemReference != null
                        ? $" of {ItemReference.LogicalName} with id {ItemReference.Id}"
                        : string.Empty) + $": {ErrorMessage}";
        }
    }
}
