/*
 * Declares enums for authentication kind, login state and retry source, plus an asynchronous
 * retry-handler delegate, with missing-XML-comment warning 1591 suppressed throughout.
 */
#pragma warning disable 1591

namespace CrmToOnline.OrganizationService {
    /// <summary>
    /// Unknown is value 0, so an unassigned AuthType reads as Unknown.
    /// </summary>
    public enum AuthType {
        
        Unknown,
        
        OAuth,
        
        OnPremise,
        
        Certificate,
        
        ClientSecret,
    }
    
    public enum LoginStatus {
        
        Empty,
        
        Untested,
        
        Connecting,
        
        Ready,
        
        Error,
    }
    
    public enum RetryEventArgsSource {
        
        BatchHandler,
        
        CrmConnection,
    }
    
    /// <summary>
    /// Handlers return a Task, so the bool answer arrives only once awaited.
    /// </summary>
    public delegate System.Threading.Tasks.Task<bool> RetryExecutionHandler(object sender, RetryExecutionEventArgs args);
}

#pragma warning restore 1591
