// Stand-in for the Dorrinex ReWe interop container: the bank entry (BankInfo), the Kontierung row of the
// container (KontierungDaten), the statement print data set (KontoAuszugDS) and the import origin.
using System;
using System.Data;

namespace Dorrinex.InteropContainer.ReWe
{
    public enum ImportHerkunft { Auszug, Manuell }

    /// <summary>
    /// One bank or ledger account (with statement number, month and file) to handle.
    /// </summary>
    public class BankInfo
    {
        public BankInfo(string blz, string name, string kontoNr, string fibuKontoNr, string auszugsNr, int monat, int jahr,
                        string iban, string bic, DateTime? buDatMin, DateTime? buDatMax)
        {
            BLZ = blz;
            Name = name;
            KontoNr = kontoNr;
            FibuKontoNr = fibuKontoNr;
            AuszugsNr = auszugsNr;
            Monat = monat;
            Jahr = jahr;
            IBAN = iban;
            Bic = bic;
            BuDatMin = buDatMin;
            BuDatMax = buDatMax;
        }

        public string BLZ { get; private set; }
        public string Name { get; private set; }
        public string KontoNr { get; private set; }
        public string FibuKontoNr { get; private set; }
        public string AuszugsNr { get; private set; }
        public int Monat { get; private set; }
        public int Jahr { get; private set; }
        public string IBAN { get; private set; }
        public string Bic { get; private set; }
        public DateTime? BuDatMin { get; private set; }
        public DateTime? BuDatMax { get; private set; }
        public string FileName { get; set; }
        public ImportHerkunft Herkunft { get; set; }
    }

    /// <summary>
    /// One row of a statement as the Kontierung container reads it.
    /// </summary>
    public class KontierungDaten
    {
        public string Typ { get; set; }
        public string MandantNr { get; set; }
        public DateTime BuDatum { get; set; }
        public string Auszugsnummer { get; set; }
        public string Verwendungszweck { get; set; }
        public decimal Soll { get; set; }
        public decimal Haben { get; set; }
    }

    /// <summary>
    /// Typed data set of the statement print (table AuszugTable).
    /// </summary>
    public class KontoAuszugDS : DataSet
    {
        public KontoAuszugDS()
        {
            DataSetName = "KontoAuszugDS";
            AuszugTable = new AuszugTableDataTable();
            Tables.Add(AuszugTable);
        }

        public AuszugTableDataTable AuszugTable { get; private set; }

        public class AuszugTableDataTable : DataTable
        {
            public AuszugTableDataTable() : base("AuszugTable")
            {
                Columns.Add("Typ", typeof(string));
                Columns.Add("MandantenNr", typeof(uint));
                Columns.Add("Datum", typeof(DateTime));
                Columns.Add("Auszugsnummer", typeof(string));
                Columns.Add("Verwendungszweck", typeof(string));
                Columns.Add("Soll", typeof(decimal));
                Columns.Add("Haben", typeof(decimal));
            }

            public AuszugTableRow NewAuszugTableRow()
            {
                return (AuszugTableRow)NewRow();
            }

            public void AddAuszugTableRow(AuszugTableRow row)
            {
                Rows.Add(row);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new AuszugTableRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(AuszugTableRow);
            }
        }

        public class AuszugTableRow : DataRow
        {
            internal AuszugTableRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string Typ { get { return (string)this["Typ"]; } set { this["Typ"] = value; } }
            public uint MandantenNr { get { return (uint)this["MandantenNr"]; } set { this["MandantenNr"] = value; } }
            public DateTime Datum { get { return (DateTime)this["Datum"]; } set { this["Datum"] = value; } }
            public string Auszugsnummer { get { return (string)this["Auszugsnummer"]; } set { this["Auszugsnummer"] = value; } }
            public string Verwendungszweck { get { return (string)this["Verwendungszweck"]; } set { this["Verwendungszweck"] = value; } }
            public decimal Soll { get { return (decimal)this["Soll"]; } set { this["Soll"] = value; } }
            public decimal Haben { get { return (decimal)this["Haben"]; } set { this["Haben"] = value; } }
        }
    }
}
