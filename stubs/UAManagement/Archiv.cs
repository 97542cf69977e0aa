// Stand-in for UAManagement.Archiv: the capture masks of the accounting systems (FIB_ERFASSUNGSMASKEN, one row per
// field), the index fields of the folders (FELDER), the custom input-mask file and the system invoice folder.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace UAManagement.Archiv
{
    public class FieldElement
    {
        [XmlAttribute]
        public string Name { get; set; }
        [XmlAttribute]
        public string Label { get; set; }
        [XmlAttribute]
        public int TabIndex { get; set; }
        [XmlAttribute]
        public int XA { get; set; }
        [XmlAttribute]
        public int XE { get; set; }
        [XmlAttribute]
        public int YA { get; set; }
        [XmlAttribute]
        public int YE { get; set; }
    }

    /// <summary>Custom web input mask: &lt;FieldInputMaskConfig&gt;&lt;Fields&gt;&lt;FieldElement Name="" Label="" TabIndex="" XA="" …/&gt;…</summary>
    public class FieldInputMaskConfig
    {
        public FieldElement[] Fields { get; set; }
    }

    public static class Feld
    {
        /// <summary>The custom input mask of the file, or null when it is missing or unreadable.</summary>
        public static FieldInputMaskConfig GetFieldInputMaskConfigData(string filePath)
        {
            try
            {
                using (var stream = File.OpenRead(filePath))
                    return (FieldInputMaskConfig)new XmlSerializer(typeof(FieldInputMaskConfig)).Deserialize(stream);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>The fields in mask order: top to bottom, then left to right.</summary>
        public static FeldInfo[] OrderByMaskPosition(FeldInfo[] felder)
        {
            return felder.OrderBy(f => f.YA).ThenBy(f => f.XA).ToArray();
        }

        /// <summary>The index fields of the folder (none for an unknown one). The two flags do not change what is read.</summary>
        public static FeldInfo[] GetByOrdner(string aro, OdbcConnection con, bool b1, bool b2)
        {
            return ArchivDb.ReadFelder(con, "select * from FELDER where ARO=? order by ID", aro ?? "");
        }
    }

    public class ErfMaskeInfo
    {
        public string ERFASSUNGSNAME { get; set; }
        public FeldInfo[] Felder { get; set; }
    }

    public static class ErfMaske
    {
        /// <summary>The capture mask of that ERFASSUNGSNAME with its fields; mask null when it has none. The last two arguments do not change what is read.</summary>
        public static bool GetByName(string maskName, OdbcConnection con, out ErfMaskeInfo mask, bool b = true, int n = 1)
        {
            FeldInfo[] felder = ArchivDb.ReadFelder(con, "select FIB_ERFASSUNGSMASKEN.*, '' as ARO from FIB_ERFASSUNGSMASKEN where ERFASSUNGSNAME=? order by ID", maskName ?? "");
            mask = felder.Length == 0 ? null : new ErfMaskeInfo { ERFASSUNGSNAME = maskName, Felder = felder };
            return mask != null;
        }
    }

    public static class Ordner
    {
        /// <summary>The ARO of the system's invoice folder, which the installation creates.</summary>
        public const string SYSTEM_RECHNUNGSORDNER = "SYS_RECHNUNG";

        public static bool IsSystemRechnungsordner(string zielAro)
        {
            return string.Equals(zielAro, SYSTEM_RECHNUNGSORDNER, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>An index field placed on the web input mask.</summary>
    public class FeldInfo
    {
        public int APPENDED_FLAG { get; set; }
        public string ARO { get; set; }
        public int ART { get; set; }
        /// <summary>The key of the field in the archive index, if it differs from the name.</summary>
        public string ArcIdxKey { get; set; }
        public string BESCHREIBUNG { get; set; }
        public string[] DESCRIPTION_LIST_ENTRIES { get; set; }
        public int EXT_ART { get; set; }
        public int Id { get; set; }
        public string INDEX_BEZ { get; set; }
        public string INFO { get; set; }
        public string Name { get; set; }
        public string Label { get; set; }
        public string TAG { get; set; }
        public int XA { get; set; }
        public int XE { get; set; }
        public int YA { get; set; }
        public int YE { get; set; }
    }

    internal static class ArchivDb
    {
        /// <summary>Rows of FELDER or FIB_ERFASSUNGSMASKEN as fields: TAG and Label are the name, ArcIdxKey the INDEX_BEZ.</summary>
        public static FeldInfo[] ReadFelder(OdbcConnection con, string sql, params object[] values)
        {
            if (con.State != ConnectionState.Open)
                con.Open();
            var list = new List<FeldInfo>();
            using (var cmd = new OdbcCommand(sql, con))
            {
                foreach (object value in values)
                    cmd.Parameters.AddWithValue("@p" + cmd.Parameters.Count, value);
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        string name = r["NAME"] as string ?? "";
                        list.Add(new FeldInfo
                        {
                            Id = Convert.ToInt32(r["ID"]), ARO = r["ARO"] as string ?? "", Name = name, Label = name, TAG = name,
                            INDEX_BEZ = r["INDEX_BEZ"] as string ?? "", ArcIdxKey = r["INDEX_BEZ"] as string ?? "",
                            ART = Int(r["ART"]), EXT_ART = Int(r["EXT_ART"]),
                            XA = Int(r["XA"]), XE = Int(r["XE"]), YA = Int(r["YA"]), YE = Int(r["YE"]),
                            BESCHREIBUNG = r["BESCHREIBUNG"] as string ?? "", INFO = r["INFO"] as string ?? ""
                        });
                    }
                }
            }
            return list.ToArray();
        }

        private static int Int(object value)
        {
            return value is DBNull ? 0 : Convert.ToInt32(value);
        }
    }
}
