/*
 * Holds one sys.parameters row: position, upper-cased name and type name, size, precision, scale,
 * output and cursor flags, and the owning object's id.
 */
namespace RaldaNo.EvtaRia.MSSQL
{
  public class ServerObjectParameter
  {
    #region Attributes & Properties

    public int Id { get; set; }
    public string Name { get; set; }
    public string Type { get; set; }
    public bool IsOutput { get; set; }
    public bool IsCursor { get; set; }
    public int Length { get; set; }
    public byte Scale { get; set; }
    public byte Precision { get; set; }
    public int RefServerObject { get; set; }

    #endregion

    public ServerObjectParameter()
    {
    }
  }
}
