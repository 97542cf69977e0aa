/*
 * Turns option strings into account and period settings, finds the statement files that belong to
 * that account, and reads one statement through a container into a result dataset. SetOptions
 * should run first: it fills MdNr, File, ConfigFile, the period, the date bounds and Ursprung, and
 * builds a bank list whose first entry becomes the current BLZ, KontoNr, IBAN and FibuKontoNr.
 * GetBankInfo then returns either one entry built from those settings or one entry per matching
 * file in a backup directory, depending on Ursprung. GetAuszugDataSet passes the same settings to
 * a container that KontierungFactory creates on first use and copies its records into a reused
 * KontoAuszugDS.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Text;
using Dorrinex.Configuration;
using Dorrinex.InteropContainer.ReWe;
using Common.Business.Rechnungswesen.AOCBankingTools;


namespace Dorrinex.Business.ReWe.Import
{
    /// <summary>
    /// KontierungsBO
    /// </summary>
    public class KontierungsBO
    {
        #region Constructors
        /// <summary>
        /// One dataset instance is kept for the object's lifetime, so every call to
        /// GetAuszugDataSet returns the same object with its rows replaced.
        /// </summary>
        private readonly KontoAuszugDS _resultDataSet;
        /// <summary>
        /// Entries added by SetOptions are never removed, so repeated calls append, and index 0
        /// stays the first bank ever added.
        /// </summary>
        private readonly List<BankInfo> _bankList = new List<BankInfo>();
        private IKontierungsContainer _kC;

        /// <summary>
        /// Default-Constructor
        /// </summary>
        public KontierungsBO()
        {
            _resultDataSet = new KontoAuszugDS();
        }
        #endregion Constructors

        #region Properties


        /// <summary>
        /// MdNr
        /// </summary>
        public string MdNr { get; set; }

        #region Bankinfo
        /// <summary>
        /// BLZ
        /// </summary>
        public string BLZ { get; set; }

        /// <summary>
        /// KontoNr
        /// </summary>
        public string KontoNr { get; set; }

        /// <summary>
        /// IBAN
        /// </summary>
        public string IBAN { get; set; }

        /// <summary>
        /// Bic
        /// </summary>
        public string Bic { get; set; }

        /// <summary>
        /// BankName
        /// </summary>
        public string BankName { get; set; }
        #endregion Bankinfo

        /// <summary>
        /// FibuKontoNr;
        /// </summary>
        public string FibuKontoNr { get; set; }

        /// <summary>
        /// ZIP Datei mit allen Bankauszugsdateien
        /// </summary>
        public string File { get; set; }

        /// <summary>
        /// Konfigurationsdatei der Massnahme
        /// </summary>
        public string ConfigFile { get; set; }

        /// <summary>
        /// Ursprung
        /// </summary>
        public string Ursprung { get; set; }

        /// <summary>
        /// Buchungsmonat
        /// </summary>
        public int Monat { get; set; }

        /// <summary>
        /// Buchungsjahr
        /// </summary>
        public int Jahr { get; set; }

        /// <summary>
        /// BuDatMin
        /// </summary>
        public DateTime BuDatMin { get; set; }

        /// <summary>
        /// BuDatMax
        /// </summary>
        public DateTime BuDatMax { get; set; }

        /// <summary>
        /// KontierungsContainer
        /// </summary>
        public IKontierungsContainer KontierungsContainer
        {
            get
            {
                // If the factory fails, _kC stays null, this property returns null, and the next
                // access tries again.
                if (_kC == null)
                    KontierungFactory.GetKontierung(out _kC);
                return _kC;
            }
        }
        #endregion Properties

        /// <summary>
        /// GetBankInfo
        /// </summary>
        /// <returns></returns>
        public BankInfo[] GetBankInfo()
        {
            var result = new List<BankInfo>();
            // The comparison is exact and case-sensitive; any other Ursprung, including null,
            // yields an empty array.
            if (Ursprung == "ImportView")
            {
                // A single entry built from the current properties, with Monat, Jahr and the date
                // bounds as SetOptions left them.
                result.Add(new BankInfo(BLZ, "", KontoNr, FibuKontoNr, "", Monat, Jahr, IBAN, Bic, BuDatMin, BuDatMax));
            }
            else if (Ursprung == "BuchenView")
            {
                try
                {
                    var sbSrzDir = new StringBuilder(1024);
                    // The configured SRZIMPORT directory is written into the builder, and
                    // "backuprz\" is appended directly, so the configured value must end with a
                    // path separator.
                    ConfigValues.DestinationManagerGetValue("SRZIMPORT", sbSrzDir, 1024);
                    sbSrzDir.Append(@"backuprz\");
                    var dirInfo = new DirectoryInfo(sbSrzDir.ToString());
                    if (dirInfo.Exists)
                    {
                        // Only files directly in the directory are listed, not those in
                        // subdirectories.
                        var files = dirInfo.GetFiles();
                        foreach (var fileInfo in files)
                        {
                            if (fileInfo.Name == "imp_stat.ini")
                                continue;
                            // Each file is added only if the BLZ and account number in its name
                            // match BLZ and KontoNr.
                            FillBankInfoFromFileName(result, fileInfo.FullName,
                                                     ImportHerkunft.Auszug);
                        }
                    }
                    else
                    {
                        Static.Trace.TraceInformation("Directory not found: " + sbSrzDir);
                    }
                }
                catch (Exception ex)
                {
                    // An exception stops the scan, but entries collected before it are still
                    // returned.
                    Static.Trace.TraceInformation("Could GetBankInfo.\n" + ex);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// GetAuszugDataSet
        /// </summary>
        /// <returns></returns>
        public KontoAuszugDS GetAuszugDataSet()
        {
            try
            {
                // Rows of an earlier call are dropped first, so a failed read returns none.
                _resultDataSet.AuszugTable.Clear();
                // The container reads File using MdNr, ConfigFile and FibuKontoNr, all of which
                // come from SetOptions.
                KontierungsContainer.FillDataListFromFile(MdNr, File, ConfigFile, FibuKontoNr);
                // Rows are copied only when the container reports ReadyForDruck; otherwise the
                // table stays empty from the Clear above.
                if (KontierungsContainer.ReadyForDruck)
                    FillAuszugsDataSetFromKontierungsInfo();
            }
            catch (Exception ex)
            {
                Static.Trace.TraceInformation("Could not GetAuszugDataSet.\n" + ex);
            }
            // Returned even after an error, then without rows.
            return _resultDataSet;
        }

        /// <summary>
        /// SetOptions
        /// </summary>
        /// <param name="options"></param>
        /// <param name="banken"></param>
        public void SetOptions(string options, string banken)
        {
            // Options have the form "Key=value?Key=value"; unknown keys are ignored, and when a
            // key repeats, the later value wins.
            string[] optionsArray = options.Split(new[] { '?' });
            foreach (var option in optionsArray)
            {
                // Each tested prefix ends in '=', so pos is that first '=' and the value is
                // everything after it, including any further '='.
                var pos = option.IndexOf('=');
                if (option.StartsWith("MdNr="))
                {
                    MdNr = option.Substring(pos + 1);
                }
                if (option.StartsWith("File="))
                {
                    File = option.Substring(pos + 1);
                    // File also sets Monat and Jahr from its name, and so does BuDatum, so
                    // whichever of the two comes later in the string decides the period.
                    GetMonatJahrFromFileName();
                }
                if (option.StartsWith("ConfigFile="))
                {
                    ConfigFile = option.Substring(pos + 1);
                }
                if (option.StartsWith("BuDatum="))
                {
                    GetBuchungsMonatJahr(option.Substring(pos + 1));
                }
                if (option.StartsWith("BuDatMin="))
                {
                    BuDatMin = GetDateTime(option.Substring(pos + 1));
                }
                if (option.StartsWith("BuDatMax="))
                {
                    BuDatMax = GetDateTime(option.Substring(pos + 1));
                }
                if (option.StartsWith("Ursprung="))
                {
                    Ursprung = option.Substring(pos + 1);
                }
            }
            string blz = "";
            string name = "";
            string konto = "";
            string fibuKonto = "";
            string auszugsnummer = "";
            string iban = "";
            string bic = "";
            // Bank fields are collected until an "AuszugNr=" entry closes a record; fields after
            // the last AuszugNr are dropped. Example: "BLZ=1?KontoNr=2?AuszugNr=3" gives one
            // entry.
            string[] bankliste = banken.Split( '?' );
            foreach (var bank in bankliste)
            {
                var pos = bank.IndexOf('=');
                if (bank.StartsWith("BLZ="))
                {
                    blz = bank.Substring(pos + 1);
                }
                if (bank.StartsWith("Name="))
                {
                    name = bank.Substring(pos + 1);
                }
                if (bank.StartsWith("KontoNr="))
                {
                    konto = bank.Substring(pos + 1);
                }
                if (bank.StartsWith("FibuKontoNr"))
                {
                    fibuKonto = bank.Substring(pos + 1);
                }
                if (bank.StartsWith("IBAN="))
                {
                    iban = bank.Substring(pos + 1);
                }
                if (bank.StartsWith("Bic="))
                {
                    bic = bank.Substring(pos + 1);
                }
                if (bank.StartsWith("FibuKontoNr="))
                {
                    fibuKonto = bank.Substring(pos + 1);
                }
                if (bank.StartsWith("AuszugNr="))
                {
                    auszugsnummer = bank.Substring(pos + 1);
                    // A record is kept as a bank when it has an IBAN or both an account number and
                    // a BLZ; one with only a FibuKontoNr becomes an entry named "Fibukonto"; any
                    // other record is dropped. BuDatMin and BuDatMax are already set, because the
                    // options loop runs first.
                    if (iban.Length > 0 || (konto.Length > 0 && blz.Length > 0))
                    {
                        _bankList.Add(new BankInfo(blz, name, konto, fibuKonto, auszugsnummer, 0, 0, iban, bic, BuDatMin, BuDatMax));
                    }
                    else if (fibuKonto.Length > 0)
                    {
                        _bankList.Add(new BankInfo("", "Fibukonto", "", fibuKonto, "", 0, 0, "", "", BuDatMin, BuDatMax));
                    }
                    // Clearing every field keeps values from one record out of the next.
                    blz = "";
                    name = "";
                    konto = "";
                    fibuKonto = "";
                    auszugsnummer = "";
                    iban = "";
                    bic = "";
                }
            }
            // Bic and BankName are not taken from the list; they keep their own values.
            if (_bankList.Count > 0)
            {
                BLZ = _bankList[0].BLZ;
                KontoNr = _bankList[0].KontoNr;
                IBAN = _bankList[0].IBAN;
                FibuKontoNr = _bankList[0].FibuKontoNr;
            }
        }

        // BuchungsMonatJahr Form: gg/MM/jjjj
        private void GetBuchungsMonatJahr(string buMonatJahr)
        {
            // Both stay 0 when parsing fails, and those zeros are still stored.
            int monat = 0;
            int jahr = 0;
            // Lengths 8 and 9 pass this check but match neither branch, so Monat and Jahr become
            // 0; lengths outside 7 to 10 leave them unchanged. For length 10 ("dd/MM/yyyy"), the
            // month comes from positions 3-4 and the year from 6-9.
            if (buMonatJahr.Length > 6 && buMonatJahr.Length < 11)
            {
                if (buMonatJahr.Length == 10)
                {
                    int.TryParse(buMonatJahr.Substring(3, 2), out monat);
                    int.TryParse(buMonatJahr.Substring(6, 4), out jahr);
                }
                else if (buMonatJahr.Length == 7)
                {
                    // For length 7 ("MM/yyyy"), the month is read from positions 0-1 and the year from 3-6.
                    int.TryParse(buMonatJahr.Substring(0, 2), out monat);
                    int.TryParse(buMonatJahr.Substring(3, 4), out jahr);
                }
                Monat = monat;
                Jahr = jahr;
            }
        }

        // Datum
        private static DateTime GetDateTime(string datum)
        {
            // Only 10-character strings are parsed, with the current culture's rules; anything
            // else yields DateTime.MinValue.
            if (string.IsNullOrEmpty(datum))
                return default(DateTime);
            if (datum.Length != 10)
                return default(DateTime);
            DateTime result;
            if (DateTime.TryParse(datum, out result))
                return result;
            return default(DateTime);
        }

        /// <summary>
        /// The name without its extension is split on '_': part 0 is the BLZ, part 1 the account
        /// number, part 2 the month and year, and further parts are ignored. With fewer than three
        /// parts, all outputs stay empty. For Auszug, a 5-character part gives a one-digit month
        /// ("71234" → "7", "1234"), a 6-character part a two-digit month, and any other length
        /// leaves month and year empty. For Manuell, the whole part is the month and the year comes
        /// from Jahr.
        /// </summary>
        private void GetAllFromFileName(string fileName, ImportHerkunft herkunft, out string blz, out string kontoNummer, out string monat, out string jahr)
        {
            blz = "";
            kontoNummer = "";
            monat = "";
            jahr = "";
            string fnWoE = Path.GetFileNameWithoutExtension(fileName);
            string[] parts = fnWoE.Split(new[] { '_' });
            if (parts.Length > 2)
            {
                blz = parts[0];
                kontoNummer = parts[1];
                string monatJahr = parts[2];
                if (herkunft == ImportHerkunft.Auszug)
                {
                    if (monatJahr.Length == 5)
                    {
                        monat = monatJahr.Substring(0, 1);
                        jahr = monatJahr.Substring(1, 4);
                    }
                    if (monatJahr.Length == 6)
                    {
                        monat = monatJahr.Substring(0, 2);
                        jahr = monatJahr.Substring(2, 4);
                    }
                }
                else if (herkunft == ImportHerkunft.Manuell)
                {
                    monat = monatJahr;
                    jahr = Jahr.ToString();
                }
            }
        }

        private void GetMonatJahrFromFileName()
        {
            // A null File gives null here, and the method returns without changing anything.
            string[] parts = Path.GetFileNameWithoutExtension(File)?.Split(new[] { '_' });
            if (parts == null)
                return;
            // With three or more parts, Monat and Jahr are always overwritten, using the same 5-
            // or 6-character rule as GetAllFromFileName; any other length gives 0.
            if (parts.Length > 2)
            {
                int monat = 0;
                int jahr = 0;
                string monatJahr = parts[2];
                if (monatJahr.Length == 5)
                {
                    int.TryParse(monatJahr.Substring(0, 1), out monat);
                    int.TryParse(monatJahr.Substring(1, 4), out jahr);
                }
                if (monatJahr.Length == 6)
                {
                    int.TryParse(monatJahr.Substring(0, 2), out monat);
                    int.TryParse(monatJahr.Substring(2, 4), out jahr);
                }
                Jahr = jahr;
                Monat = monat;
            }
        }

        /// <summary>
        /// FillBankInfoFromFileName
        /// </summary>
        /// <param name="result"></param>
        /// <param name="strFileName"></param>
        /// <param name="herkunft"></param>
        private void FillBankInfoFromFileName(List<BankInfo> result, string strFileName, ImportHerkunft herkunft)
        {
            string blz = "";
            string kontoNummer = "";
            string monat = "";
            string jahr = "";
            string iban = "";
            GetAllFromFileName(strFileName, herkunft, out blz, out kontoNummer, out monat, out jahr);
            long li;
            // Parsing and printing again removes leading zeros, so "00123" becomes "123", and text
            // that does not parse becomes "0". BLZ and KontoNr must therefore have no leading
            // zeros to match.
            long.TryParse(blz, out li);
            blz = li.ToString();
            long.TryParse(kontoNummer, out li);
            kontoNummer = li.ToString();
            if (blz == BLZ && kontoNummer == KontoNr)
            {
                int.TryParse(monat, out var mon);
                int.TryParse(jahr, out var jah);
                // Only BLZ, account, month and year come from the name; the IBAN is always empty
                // and both dates are null.
                var bankInfo = new BankInfo(blz, "", kontoNummer, "", "", mon, jah, iban, "", null, null);
                bankInfo.FileName = strFileName;
                bankInfo.Herkunft = herkunft;
                result.Add(bankInfo);
            }
        }

        /// <summary>
        /// FillAuszugsDataSetFromKontierungsInfo
        /// </summary>
        private void FillAuszugsDataSetFromKontierungsInfo()
        {
                _resultDataSet.AuszugTable.Clear();
                var resultList = KontierungsContainer.KontierungDataList;
                if (resultList.Count > 0)
                {
                    foreach (KontierungDaten data in resultList)
                    {
                        // Each KontierungDaten item becomes one row, in list order.
                        KontoAuszugDS.AuszugTableRow newRow = _resultDataSet.AuszugTable.NewAuszugTableRow();
                        newRow.Typ = data.Typ;
                        uint mdn = 0;
                        // A MandantNr that does not parse as an unsigned number, such as "-5" or
                        // "", becomes 0; "42" becomes 42.
                        uint.TryParse(data.MandantNr, out mdn);
                        newRow.MandantenNr = mdn;
                        newRow.Datum = data.BuDatum;
                        newRow.Auszugsnummer = data.Auszugsnummer;
                        newRow.Verwendungszweck = data.Verwendungszweck;
                        newRow.Soll = data.Soll;
                        newRow.Haben = data.Haben;
                        _resultDataSet.AuszugTable.AddAuszugTableRow(newRow);
                    }
                }
        }
    }
}
