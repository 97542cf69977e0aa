using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.Odbc;
using System.Linq;
using UAManagement.Archiv;
using UAMaskSearch;

namespace UAWebArchivService
{
  /// <summary>
  /// Archivsuche über eine Suchmaske: Tabellenfelder, Suchwerte und die seitenweise Ergebnistabelle
  /// </summary>
  public class ArcSearch
  {
    private const string VOLLTEXTSUCHE = "Volltextsuche";

    /// <summary>
    /// Höchstzahl der Treffer einer Suche
    /// </summary>
    private const int SEARCH_LIMIT = 1000;

    private readonly STT_GLB_SETTINGS _settings;
    private readonly bool _silentMode;
    private readonly Tuple<FelderbeschrBase, string>[] _searchFields;

    /// <param name="settings">Info über eingelogten User</param>
    /// <param name="tabFields">Felder der Suchtabelle</param>
    /// <param name="bSilentMode">ohne Meldungen</param>
    /// <param name="resFields">Felder der Ergebnistabelle (null -> Systemfelder)</param>
    /// <param name="searchFields">Suchfelder mit ihren Suchwerten</param>
    public ArcSearch(STT_GLB_SETTINGS settings, FelderbeschrBase[] tabFields, bool bSilentMode, FelderbeschrBase[] resFields, Tuple<FelderbeschrBase, string>[] searchFields)
    {
      _settings = settings;
      _silentMode = bSilentMode;
      _searchFields = searchFields;
      ResultColumns = resFields ?? GetSystemFields();
    }

    /// <summary>
    /// Spalten der Ergebnistabelle, in ihrer Reihenfolge
    /// </summary>
    public FelderbeschrBase[] ResultColumns { get; private set; }

    /// <summary>
    /// Systemfelder jedes Archivdokuments
    /// </summary>
    public static FelderbeschrBase[] GetSystemFields()
    {
      return new[]
      {
        Field("UID_THIS", "UID_THIS"), Field("ArcNr", "ArcNr"), Field("ARO", "ARO"), Field("AROEXT", "Ablage"),
        Field("A_NAME", "A_Name"), Field("A_DATUM", "A_Datum", (int)enumMaskenElemente.eDate), Field("A_ZEIT", "A_Zeit"),
        Field("ARCHIVAR", "Archivar"), Field("FULLNAME", "Name"), Field("CHILD_COUNT", "CHILD_COUNT"), Field("UID_PARENT", "UID_PARENT"),
        Field("UID_HEFT", "UID_HEFT"), Field("UID_BASE", "UID_BASE"), Field("HAS_ORIGIN", "Original"), Field("SYS_STATUS", "Status")
      };
    }

    /// <summary>
    /// Felder einer Suchmaske (eigene Maske des Benutzers, sonst globale; "Volltextsuche": alle Felder)
    /// </summary>
    /// <param name="userMaskSettings">Suchwerte des Benutzers je Feldname; sonst gelten die in der Maske gespeicherten</param>
    /// <param name="visibleColumns">sichtbare Spalten (Spaltennamen); leer: die Anzeigefelder der Maske</param>
    /// <param name="tabFields">Systemfelder und Anzeigefelder</param>
    /// <param name="searchFields">Felder mit Suchwert</param>
    /// <param name="resultColumns">sichtbare Spalten</param>
    public static void GetResultColumns(string odbcConnectionString, string maskName, string kuerzel, Dictionary<string, string> userMaskSettings,
      string[] visibleColumns, out FelderbeschrBase[] tabFields, out Tuple<FelderbeschrBase, string>[] searchFields, out FelderbeschrBase[] resultColumns)
    {
      var felder = GetSystemFields().ToDictionary(f => f._externName, StringComparer.OrdinalIgnoreCase);
      using (var con = new OdbcConnection(odbcConnectionString))
      using (var cmd = new OdbcCommand("select NAME, max(INDEX_BEZ) as INDEX_BEZ, max(ART) as ART from FELDER where INDEX_BEZ <> '' group by NAME order by NAME", con))
      {
        con.Open();
        using (var reader = cmd.ExecuteReader())
        {
          while (reader.Read())
          {
            if (!felder.ContainsKey(reader["NAME"].ToString()))
              felder.Add(reader["NAME"].ToString(), Field(reader["INDEX_BEZ"].ToString(), reader["NAME"].ToString(), reader["ART"] is DBNull ? 0 : Convert.ToInt32(reader["ART"])));
          }
        }
      }

      SEARCH_FIELD[] maskSearchFields = new SEARCH_FIELD[0];
      IEnumerable<string> displayNames = felder.Keys.ToArray();
      if (maskName != VOLLTEXTSUCHE)
      {
        displayNames = CUASearchMask.GetDisplayFields4Mask(maskName, true, kuerzel, odbcConnectionString).Select(f => f.Feldname);
        maskSearchFields = CUASearchMask.GetSearchFields4Mask(maskName, kuerzel, odbcConnectionString);
      }

      var maskColumns = displayNames.Where(felder.ContainsKey).Select(n => felder[n]).ToArray();
      tabFields = GetSystemFields().Concat(maskColumns).GroupBy(f => f._internName.ToUpper()).Select(g => g.First()).ToArray();
      resultColumns = visibleColumns != null && visibleColumns.Length > 0
        ? tabFields.Where(f => visibleColumns.Contains(f._internName, StringComparer.OrdinalIgnoreCase)).ToArray()
        : maskColumns.GroupBy(f => f._internName.ToUpper()).Select(g => g.First()).ToArray();

      var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      foreach (var field in maskSearchFields)
        values[field.Feldname] = field.Value;
      foreach (var setting in userMaskSettings)
        values[setting.Key] = setting.Value;
      searchFields = values.Where(v => !string.IsNullOrEmpty(v.Value) && felder.ContainsKey(v.Key))
        .Select(v => Tuple.Create(felder[v.Key], v.Value)).ToArray();
    }

    /// <summary>
    /// Ergebnistabelle einer Seite
    /// </summary>
    /// <param name="limitFrom">Zeilen vor der Seite</param>
    /// <param name="limitTo">letzte Zeile der Seite</param>
    /// <param name="whereClause">eigener WHERE-Filter</param>
    /// <param name="orderByClause">Sortierung (" order by ..."), leer: Standardsortierung</param>
    /// <param name="igParams">igGrid-Parameter (summaries)</param>
    public SuchTabTypedPaging BuildDataTable(int limitFrom, int limitTo, string whereClause, string orderByClause, NameValueCollection igParams,
      bool searchAllRevisions, bool fillDataRows, bool fillSummaryRows)
    {
      return new SuchTabTypedPaging(ResultColumns, _searchFields, whereClause, SEARCH_LIMIT, searchAllRevisions, _settings, _silentMode,
        limitFrom, limitTo, orderByClause, igParams, fillDataRows, fillSummaryRows);
    }

    private static FelderbeschrBase Field(string internName, string externName, int art = (int)enumMaskenElemente.eSingle)
    {
      return new FelderbeschrBase { _internName = internName, _externName = externName, _art = art };
    }
  }
}
