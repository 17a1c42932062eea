using System.CodeDom.Compiler;
using System.Runtime.Serialization;

namespace CrmToOnline.LicenseService
{
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [DataContract(Name = "CrmVersion", Namespace = "http://schemas.datacontract.org/2004/07/Donaubauer.Crm")]
    public enum CrmVersion
    {
        [EnumMember]
        CRM4 = 4,

        [EnumMember]
        CRM2011 = 5,

        [EnumMember]
        CRM2013 = 6
    }

    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [DataContract(Name = "DeploymentType", Namespace = "http://schemas.datacontract.org/2004/07/Donaubauer.Crm")]
    public enum DeploymentType
    {
        [EnumMember]
        Online = 0,

        [EnumMember]
        OnPremise = 1
    }

    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [DataContract(Name = "InterfaceVersion", Namespace = "http://schemas.datacontract.org/2004/07/Donaubauer.Crm")]
    public class InterfaceVersion
    {
    }

    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [DataContract(Name = "VersionInfo", Namespace = "http://schemas.datacontract.org/2004/07/Donaubauer.Crm")]
    public class VersionInfo
    {
    }

    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [DataContract(Name = "SolutionInfo", Namespace = "http://schemas.datacontract.org/2004/07/Donaubauer.Crm")]
    public class SolutionInfo
    {
    }
}
