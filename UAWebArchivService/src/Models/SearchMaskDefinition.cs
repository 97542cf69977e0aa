using UAMaskSearch;

namespace UAWebArchivService.Models
{
  /// <summary>
  /// Suchmaske zum Speichern: Name, Besitzer (** = global), Such- und Anzeigefelder
  /// </summary>
  public class SearchMaskDefinition
  {
    public string MaskName { get; set; }
    public string Owner { get; set; }
    public SEARCH_FIELD[] SearchFields { get; set; }
    public SEARCH_FIELD[] DisplayFields { get; set; }
  }
}
