using System;

namespace RaldaNo.EvtaRia.Core
{
    /// <summary>
    /// A database error as the provider parsed it: its code, who caused it, and whether the
    /// command may be run again.
    /// </summary>
    public class TDDBException : Exception
    {
        public bool AllowRetry { get; private set; }
        public string Code { get; private set; }
        public int Type { get; private set; }

        public TDDBException(Exception innerException, bool allowRetry, string code, string message, OutputDataExceptionTypeEnum type)
            : base(message, innerException)
        {
            AllowRetry = allowRetry;
            Code = code;
            Type = (int)type;
        }
    }
}
