using System;

namespace RaldaNo.Logger
{
    public interface ILogWrapper
    {
        void Fatal(string message, Exception exception);
        void Error(Exception exception);
    }
}
