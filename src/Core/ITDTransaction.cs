using System.Data;

namespace RaldaNo.EvtaRia.Core
{
    /// <summary>
    /// A transaction that also hands out the provider's own transaction object.
    /// </summary>
    public interface ITDTransaction : IDbTransaction
    {
        IDbTransaction Transaction { get; }
    }
}
