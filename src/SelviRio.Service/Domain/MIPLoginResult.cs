using System;

namespace SelviRio.Service.Domain
{
    /// <summary>
    /// The outcome of a VMS login: a failure tells whether trying again may succeed.
    /// </summary>
    internal class MIPLoginResult
    {
        public bool IsSuccess { get; private set; }
        public bool IsSafeToRetry { get; private set; }
        public string Message { get; private set; }

        public static MIPLoginResult Success => new MIPLoginResult { IsSuccess = true };

        public static MIPLoginResult FailCanRetry(Exception exception) => new MIPLoginResult { IsSafeToRetry = true, Message = exception?.Message };

        public static MIPLoginResult FailNoRetry(Exception exception) => new MIPLoginResult { Message = exception?.Message };
    }
}
