/*
 * Holds one process-wide map from upper-cased server object names to their cached metadata,
 * refilled by MSProvider.ReadDBObjects.
 */
using System.Collections.Generic;

namespace RaldaNo.EvtaRia.MSSQL
{
  public static class CommonObjects
  {
    public static Dictionary<string, MSServerObject> ServerObjects { get { return m_ServerObjects; } }

    private static readonly Dictionary<string, MSServerObject> m_ServerObjects = new Dictionary<string, MSServerObject>();
  }
}
