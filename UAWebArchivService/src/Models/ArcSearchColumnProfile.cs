/*
 * Carries one igGrid column definition as plain settable properties with no logic of their own;
 * the lower-case names are used as they stand.
 */
namespace UAWebArchivService.Models
{
  /// <summary>
  /// Spaltendefinition des igGrid
  /// </summary>
  public class ArcSearchColumnProfile
  {
    public string key { get; set; }
    public string headerText { get; set; }
    public int width { get; set; }
    public bool hidden { get; set; }
    public bool filterable { get; set; }
    public bool sortable { get; set; }
    public string dataType { get; set; }
  }
}
