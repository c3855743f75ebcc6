// Stand-in for the capture host's connector SDK (PriraTor.Connectors.Sdk): the members the connector
// calls, and plain host-side implementations that the example host and the tests use.
namespace PriraTor.Connectors.Sdk.Core
{
    /// <summary>
    /// Log levels. The connector's files spell some levels several ways; each spelling is an alias of one value.
    /// </summary>
    public enum LogLevel
    {
        Error = 1, ERROR = Error, Errors = Error,
        Warning = 2, Warn = Warning, Warnings = Warning,
        Information = 3, Info = Information,
        Debug = 4, DEBUG = Debug,
        Detailed = 5, DEBUG_3 = Detailed,
        Trace = 6, TRACE = Trace, DEBUG_4 = Trace, Full = Trace
    }

    /// <summary>
    /// The result of an action. Complete, Error, Unrecognised and Ignored are aliases that the connector's files use.
    /// </summary>
    public enum ActionResult
    {
        Success = 0, Complete = Success,
        Failure = 1, Error = Failure,
        Cancel = 2, Unrecognised = Cancel, Ignored = Cancel
    }
}
