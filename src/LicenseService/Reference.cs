#pragma warning disable 1591

namespace CrmToOnline.LicenseService {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="LicenseService.ILicenseService")]
    public interface ILicenseService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/GetLicense", ReplyAction="http://tempuri.org/ILicenseService/GetLicenseResponse")]
        string GetLicense(string licenseRequest, string contactEmail, int interfaceCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/GetLicense", ReplyAction="http://tempuri.org/ILicenseService/GetLicenseResponse")]
        System.Threading.Tasks.Task<string> GetLicenseAsync(string licenseRequest, string contactEmail, int interfaceCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/GetVersionList", ReplyAction="http://tempuri.org/ILicenseService/GetVersionListResponse")]
        System.Collections.Generic.Dictionary<InterfaceVersion, VersionInfo> GetVersionList(System.Guid organizationId, int interfaceCode, int lcid);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/GetVersionList", ReplyAction="http://tempuri.org/ILicenseService/GetVersionListResponse")]
        System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<InterfaceVersion, VersionInfo>> GetVersionListAsync(System.Guid organizationId, int interfaceCode, int lcid);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/GetSolution", ReplyAction="http://tempuri.org/ILicenseService/GetSolutionResponse")]
        byte[] GetSolution(InterfaceVersion version, int interfaceCode, DeploymentType deploymentType);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/GetSolution", ReplyAction="http://tempuri.org/ILicenseService/GetSolutionResponse")]
        System.Threading.Tasks.Task<byte[]> GetSolutionAsync(InterfaceVersion version, int interfaceCode, DeploymentType deploymentType);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/GetSolutionInfo", ReplyAction="http://tempuri.org/ILicenseService/GetSolutionInfoResponse")]
        SolutionInfo GetSolutionInfo(InterfaceVersion version, int interfaceCode, DeploymentType deploymentType);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/GetSolutionInfo", ReplyAction="http://tempuri.org/ILicenseService/GetSolutionInfoResponse")]
        System.Threading.Tasks.Task<SolutionInfo> GetSolutionInfoAsync(InterfaceVersion version, int interfaceCode, DeploymentType deploymentType);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/GetLatestVersion", ReplyAction="http://tempuri.org/ILicenseService/GetLatestVersionResponse")]
        InterfaceVersion GetLatestVersion(int interfaceCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/GetLatestVersion", ReplyAction="http://tempuri.org/ILicenseService/GetLatestVersionResponse")]
        System.Threading.Tasks.Task<InterfaceVersion> GetLatestVersionAsync(int interfaceCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/Test", ReplyAction="http://tempuri.org/ILicenseService/TestResponse")]
        string Test();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/Test", ReplyAction="http://tempuri.org/ILicenseService/TestResponse")]
        System.Threading.Tasks.Task<string> TestAsync();
    }
}
#pragma warning restore 1591
