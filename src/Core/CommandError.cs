using System;

namespace RaldaNo.EvtaRia.Core
{
    /// <summary>
    /// The last error of a command, as the provider's FillCommandError describes it.
    /// </summary>
    public class CommandError
    {
        public string Command { get; private set; }
        public string Message { get; private set; }
        public Exception Exception { get; private set; }
        public int Type { get; private set; }
        public string Code { get; private set; }

        public void SetError(string command, string message, Exception exception, int type, string code)
        {
            Command = command;
            Message = message;
            Exception = exception;
            Type = type;
            Code = code;
        }
    }
}
