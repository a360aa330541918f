using System;
using System.Data;

namespace RaldaNo.EvtaRia.Core
{
    /// <summary>
    /// A parameter that wraps the provider's own parameter.
    /// </summary>
    public interface ITDDataParameter : IDbDataParameter, IDisposable
    {
        IDbDataParameter DataParameter { get; }
    }
}
