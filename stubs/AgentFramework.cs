// Stand-ins for the maker's agent framework: the native error codes (NativeAgentFramework) and the
// managed assemblies AgentFramework, HttpComm and IntegratorFraim, with what the module uses.
using System;

namespace NativeAgentFramework
{
    public struct _ControllerErrorCode
    {
        public enum Enum { Success = 0, LogonFailure = 1, ComputerNotFound = 2 }
    }
}

namespace AgentFramework
{
    /// <summary>The same values as NativeAgentFramework._ControllerErrorCode.Enum.</summary>
    public enum ControllerErrorCode { Success = 0, LogonFailure = 1, ComputerNotFound = 2 }

    public class DerivedAgentException<T> : Exception
    {
        public DerivedAgentException(T errorCode, int systemErrorCode) : base(errorCode + " (system error " + systemErrorCode + ")")
        {
            ErrorCode = errorCode;
            HResult = systemErrorCode;
        }

        public T ErrorCode { get; }
    }
}

namespace HttpComm
{
    public class Message
    {
    }
}

namespace IntegratorFraim
{
    class Integrator
    {
    }
}
