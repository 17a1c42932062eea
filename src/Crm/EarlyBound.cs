// Early-bound names as the CRM SDK's code generator writes them: only the constants the code uses.
namespace Crm
{
    public partial class Appointment
    {
        public const string EntityLogicalName = "appointment";
    }

    public partial class Campaign
    {
        public const string EntityLogicalName = "campaign";
    }

    public partial class SystemUser
    {
        public static class Fields
        {
            public const string IsDisabled = "isdisabled";
        }

        public const string EntityLogicalName = "systemuser";
    }
}
