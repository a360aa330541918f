/*
 * Declares the argument-less callback signature for the parameter collection's change event.
 */
namespace RaldaNo.EvtaRia.MSSQL
{
    public delegate void TDParameterCollectionChangedDelegate();
}
