/*
 * Reads a semicolon-separated bank transaction file in code page 1252 and groups consecutive rows
 * into statements. It writes each statement to the destination folder twice, once through
 * BankingUmsatzSerializer as a .proto file and once as XML. The constructor fixes the destination
 * path, loads the column positions and opens the log. Convert then walks the file once, building
 * one Bankkontoumsaetze at a time and handing each finished one to SerializeUmsaetze. Before
 * writing, SerializeUmsaetze builds both file names from IBAN, month, year and statement number
 * and uses IsInDstFolder to check that they resolve inside the destination folder.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Globalization;
using Common.Business.Rechnungswesen.AOCBankingTools;

namespace Dorrinex.Business.ReWe.Import
{
	/// <summary>
	/// Zusammenfassende Beschreibung für AOCRZUmsatzConverter.
	/// </summary>
	public class AOCRZUmsatzConverter
	{
        #region Wellknown columns
        /// <summary>
        /// Pattern for the booking and value date columns: two-digit day, two-digit month,
        /// four-digit year, separated by dots.
        /// </summary>
        public const string GERMANDATEFORMAT = "dd.MM.yyyy";
        /// <summary>
        /// T, Z and [UTC] are not .NET format specifiers and are copied literally. The date parts
        /// come from the DateTime exactly as given, and this code does not convert them.
        /// </summary>
        public const string TIMESTAMPFORMAT = "yyyy-MM-ddTHH:mm:ssZ[UTC]";
        /// <summary>
        /// German culture reads a comma as the decimal separator and a dot as the thousands
        /// separator, so "1.234,56" parses to 1234.56.
        /// </summary>
        public const string GERMANCULTURE = "de-DE";
        #endregion

        /// <summary>
        /// A row whose Vwz1 column equals one of these two markers counts as a balance row. It
        /// still takes part in grouping and supplies a balance and date, but it adds no
        /// transaction.
        /// </summary>
        public const string ANFANGSSALDO = "ANFANGSSALDO";
        public const string ENDSALDO = "ENDSALDO";
        /// <summary>
        /// Fixed values copied into herkunft and organizationId of every statement header.
        /// </summary>
        public const string HERKUNFT = "TEST";
        public const string ORGAID = "OrganizationId";
        private string _srcFile;
        private string _dstFolder;
        /// <summary>
        /// Maps column names to token indices; MaxField is the smallest token count a row must have
        /// to be processed.
        /// </summary>
        private AOCBankingUmsatzFieldConfiguration _fieldConfiguration;
        private AOCBankingProcessorLogWriter _tracer;

        /// <summary>
        /// A backslash is appended to dstFolder so SerializeUmsaetze can join file names to it
        /// directly.
        /// </summary>
        public AOCRZUmsatzConverter(string srcFile, string dstFolder, string logFile)
        {
            _srcFile = srcFile;
            _dstFolder = dstFolder;
            if (!_dstFolder.EndsWith("\\"))
            {
                _dstFolder += "\\";
            }
            _fieldConfiguration = new AOCBankingUmsatzFieldConfiguration(false);

            // With tracing on, the old log file is deleted and information messages are written.
            // Otherwise an existing log file is left in place and only errors are logged.
            if (_fieldConfiguration.isTracingEnabled())
            {
                // lösche Datei falls vorhanden
                if (File.Exists(logFile))
                {
                    File.Delete(logFile);
                }
                _tracer = new AOCBankingProcessorLogWriter(logFile, AOCBankingProcessorLogWriter.LogLevel.ERRORSWARNINGSINFORMATIONS);
            }
            else
            {
                _tracer = new AOCBankingProcessorLogWriter(logFile, AOCBankingProcessorLogWriter.LogLevel.ERRORS);
            }
        }

        /// <summary>
        /// Die Methode liest die Quelldatei ein und schreibt die Umsätze je Kontoauszug in das Zielverzeichnis.
        /// </summary>
        public void Convert()
        {
            // If the source file does not exist, nothing is read, written or logged.
            if (System.IO.File.Exists(_srcFile))
            {
                _tracer.TraceInfo("Datei " + _srcFile + " wird verarbeitet.");

                using (System.IO.StreamReader streamReader =
                    new System.IO.StreamReader(_srcFile, System.Text.Encoding.GetEncoding(1252)))
                {
                    // auszugNrSoll, ibanOld, oldDate and oldSaldo hold the values of the previous
                    // accepted row. Each row is compared against them to decide whether a new
                    // statement starts.
                    int auszugNrIst = 0;
                    int auszugNrSoll = 0;
                    // Running index of transactions within the current statement; it is reset to 0
                    // whenever a new statement starts.
                    int orderNr = 0;
                    string iban = "";
                    string ibanOld = "";
                    // Both dates start at the current time, so the first row's month check
                    // compares against the current month.
                    DateTime curDate = DateTime.Now;
                    DateTime oldDate = DateTime.Now;
                    string saldo = "";
                    string oldSaldo = "";
                    Common.Business.Rechnungswesen.AOCBankingTools.Bankkontoumsaetze bankkontoUmsaetze = null;

                    int lineCounter = 1;
                    while (!streamReader.EndOfStream)
                    {
                        string line = streamReader.ReadLine();
                        // Quoted fields get no special handling, so a semicolon inside a field
                        // shifts every later column.
                        string[] tokens = line.Split(new char[] { ';' });

                        // Rows with fewer tokens are logged and skipped without changing any
                        // grouping state; extra tokens are ignored.
                        if (tokens.Length >= _fieldConfiguration.MaxField)
                        {
                            _tracer.TraceInfo("Zeile: " + lineCounter + " wird gelesen.");

                            iban = tokens[_fieldConfiguration.GetFieldPosition("IBAN")];
                            _tracer.TraceInfo("Kontoinhaber IBAN wurde von Stelle " + _fieldConfiguration.GetFieldPosition("IBAN") + " gelesen.");

                            // No column supplies a BIC, so bankkonto.bic is always empty.
                            string bicSwift = "";

                            string bankConto = tokens[_fieldConfiguration.GetFieldPosition("Bankkonto")];
                            _tracer.TraceInfo("Kontoinhaber Konto wurde von Stelle " + _fieldConfiguration.GetFieldPosition("Bankkonto") + " gelesen.");

                            string bankLeitZahl = tokens[_fieldConfiguration.GetFieldPosition("Bankleitzahl")];
                            _tracer.TraceInfo("Kontoinhaber BLZ wurde von Stelle " + _fieldConfiguration.GetFieldPosition("Bankleitzahl") + " gelesen.");

                            string betragString = tokens[_fieldConfiguration.GetFieldPosition("Betrag")];
                            _tracer.TraceInfo("Betrag wurde von Stelle " + _fieldConfiguration.GetFieldPosition("Betrag") + " gelesen.");
                            double betrag = 0;
                            // If parsing fails, TryParse leaves betrag at 0 and no error is
                            // logged.
                            Double.TryParse(betragString, NumberStyles.Float | NumberStyles.AllowThousands, new CultureInfo(GERMANCULTURE), out betrag);

                            string strBuchungsdatum = tokens[_fieldConfiguration.GetFieldPosition("Buchungsdatum")];
                            _tracer.TraceInfo("Buchungsdatum wurde von Stelle " + _fieldConfiguration.GetFieldPosition("Buchungsdatum") + " gelesen.");

                            // An empty booking date keeps curDate from the previous row, so the
                            // row groups with that row's month. A non-empty date in another format
                            // makes ParseExact throw, which ends Convert.
                            if (strBuchungsdatum.Length > 0)
                            {
                                curDate = DateTime.ParseExact(strBuchungsdatum, GERMANDATEFORMAT, new CultureInfo(GERMANCULTURE));
                            }

                            string strWertstellung = tokens[_fieldConfiguration.GetFieldPosition("Wertstellung")];
                            _tracer.TraceInfo("Wertstellungsdatum wurde von Stelle " + _fieldConfiguration.GetFieldPosition("Wertstellung") + " gelesen.");

                            string Name_Absender = tokens[_fieldConfiguration.GetFieldPosition("Absender1")];
                            _tracer.TraceInfo("Name wurde von Stelle " + _fieldConfiguration.GetFieldPosition("Absender1") + " gelesen.");

                            // hier prüfen ob saldo
                            string Verwendungszweck = tokens[_fieldConfiguration.GetFieldPosition("Vwz1")];
                            _tracer.TraceInfo("Verwendungszweck wurde von Stelle " + _fieldConfiguration.GetFieldPosition("Vwz1") + " gelesen.");

                            string waehrungsKuerzel = tokens[_fieldConfiguration.GetFieldPosition("Waehrungskuerzel")];
                            _tracer.TraceInfo("Währungskürzel wurde von Stelle " + _fieldConfiguration.GetFieldPosition("Waehrungskuerzel") + " gelesen.");

                            string UmsatzReferenz = tokens[_fieldConfiguration.GetFieldPosition("Umsatzreferenz")];
                            _tracer.TraceInfo("Umsatzreferenz wurde von Stelle " + _fieldConfiguration.GetFieldPosition("Umsatzreferenz") + " gelesen.");

                            string AbrufReferenz = tokens[_fieldConfiguration.GetFieldPosition("Abrufreferenz")];
                            _tracer.TraceInfo("Abrufreferenz wurde von Stelle " + _fieldConfiguration.GetFieldPosition("Abrufreferenz") + " gelesen.");

                            string gvTextSL = tokens[_fieldConfiguration.GetFieldPosition("GVTextSL")];
                            _tracer.TraceInfo("GVC Schlüssel wurde von Stelle " + _fieldConfiguration.GetFieldPosition("GVTextSL") + " gelesen.");

                            string gvTextSLText = tokens[_fieldConfiguration.GetFieldPosition("GVTextSLText")];
                            _tracer.TraceInfo("GVC Text wurde von Stelle " + _fieldConfiguration.GetFieldPosition("GVTextSLText") + " gelesen.");

                            // The Schecknummer column is used as the statement number; a
                            // non-numeric value yields 0.
                            Int32.TryParse(tokens[_fieldConfiguration.GetFieldPosition("Schecknummer")], out auszugNrIst);
                            _tracer.TraceInfo("Kontoauszugnummer wurde von Stelle " + _fieldConfiguration.GetFieldPosition("Schecknummer") + " gelesen.");

                            saldo = tokens[_fieldConfiguration.GetFieldPosition("SaldoFeld")];
                            _tracer.TraceInfo("Saldo wurde von Stelle " + _fieldConfiguration.GetFieldPosition("SaldoFeld") + " gelesen.");


                            _tracer.TraceInfo("Einlesen der Datei wurde fehlerfrei beendet.");

                            bool isBuchungInCurMonth = false;

                            // Compares month and year with the previous accepted row, not the day.
                            if (curDate.Month == oldDate.Month && curDate.Year == oldDate.Year)
                            {
                                isBuchungInCurMonth = true;
                            }

                            // A change in statement number, IBAN or booking month closes the
                            // current statement and opens a new one. For example, rows numbered 3,
                            // 3, 4 give two statements, and a month change within number 3 also
                            // splits it.
                            if (auszugNrIst != auszugNrSoll || iban != ibanOld || !isBuchungInCurMonth)
                            {
                                // Neuer Umsatz anlegen
                                if (bankkontoUmsaetze != null)
                                {
                                    double endsaldo = 0;
                                    Double.TryParse(oldSaldo, NumberStyles.Float | NumberStyles.AllowThousands, new CultureInfo(GERMANCULTURE), out endsaldo);
                                    bankkontoUmsaetze.bankkontoAbruf.endsaldo = endsaldo;
                                    bankkontoUmsaetze.bankkontoAbruf.hasEndsaldo = true;
                                    bankkontoUmsaetze.bankkontoAbruf.datumBisUtc = oldDate.ToString(TIMESTAMPFORMAT);
                                    SerializeUmsaetze(bankkontoUmsaetze, auszugNrSoll, oldDate);
                                }

                                bankkontoUmsaetze = new Common.Business.Rechnungswesen.AOCBankingTools.Bankkontoumsaetze();

                                Common.Business.Rechnungswesen.AOCBankingTools.Bankkontoumsaetze.BankkontoAbruf bankkontoAbruf =
                                    new Common.Business.Rechnungswesen.AOCBankingTools.Bankkontoumsaetze.BankkontoAbruf();
                                bankkontoAbruf.herkunft = HERKUNFT;
                                bankkontoAbruf.organizationId = ORGAID;
                                bankkontoAbruf.referenzId = AbrufReferenz;
                                double anfangssaldo = 0;
                                // The opening balance is the SaldoFeld value of the first row of
                                // the new statement.
                                Double.TryParse(saldo, NumberStyles.Float | NumberStyles.AllowThousands, new CultureInfo(GERMANCULTURE), out anfangssaldo);
                                bankkontoAbruf.anfangssaldo = anfangssaldo;
                                bankkontoAbruf.datumVonUtc = curDate.ToString(TIMESTAMPFORMAT);
                                bankkontoAbruf.hasAnfangssaldo = true;
                                bankkontoAbruf.lfdAbrufNr = auszugNrIst;
                                bankkontoUmsaetze.bankkontoAbruf = bankkontoAbruf;

                                Common.Business.Rechnungswesen.AOCBankingTools.Bankkonto bankkonto = new Common.Business.Rechnungswesen.AOCBankingTools.Bankkonto();
                                bankkonto.bic = bicSwift;
                                bankkonto.iban = iban;
                                bankkonto.konto = bankConto;
                                bankkonto.blz = bankLeitZahl;
                                bankkonto.test = true;

                                bankkontoUmsaetze.bankkonto = bankkonto;

                                // Transactions of the new statement are numbered from 0 again.
                                orderNr = 0;
                            }

                            // These updates run after the new-statement decision, so the next row
                            // is compared with this one. They also run for balance rows, so a
                            // trailing ENDSALDO row supplies the end balance and date.
                            oldDate = curDate;
                            oldSaldo = saldo;
                            auszugNrSoll = auszugNrIst;
                            ibanOld = iban;

                            if (Verwendungszweck.Equals(ANFANGSSALDO) || Verwendungszweck.Equals(ENDSALDO))
                            {
                            }
                            else
                            {
                                Common.Business.Rechnungswesen.AOCBankingTools.Bankkontoumsaetze.BankkontoUmsatz newUmsatz = new Common.Business.Rechnungswesen.AOCBankingTools.Bankkontoumsaetze.BankkontoUmsatz();

                                newUmsatz.betrag = betrag;

                                if (strBuchungsdatum.Length > 0)
                                {
                                    // Parses the same string that set curDate; the value is the
                                    // booking date of this row.
                                    DateTime bookDat = DateTime.ParseExact(strBuchungsdatum, GERMANDATEFORMAT, new CultureInfo(GERMANCULTURE));
                                    newUmsatz.datumBuchungUtc = bookDat.ToString(TIMESTAMPFORMAT);
                                }

                                if (strWertstellung.Length > 0)
                                {
                                    DateTime wertDatum = DateTime.ParseExact(strWertstellung, GERMANDATEFORMAT, new CultureInfo(GERMANCULTURE));
                                    newUmsatz.datumWerterstellungUtc = wertDatum.ToString(TIMESTAMPFORMAT);
                                }

                                newUmsatz.name = Name_Absender;
                                // Post-increment, so the first transaction of a statement gets 0,
                                // the next 1, and so on.
                                newUmsatz.orderNr = orderNr++;
                                newUmsatz.verwendungszweck = Verwendungszweck;
                                newUmsatz.waehrungskuerzel = waehrungsKuerzel;

                                double umsatzSaldo = 0;
                                // Each transaction carries the balance column of its own row,
                                // parsed the same way as the amount.
                                Double.TryParse(saldo, NumberStyles.Float | NumberStyles.AllowThousands, new CultureInfo(GERMANCULTURE), out umsatzSaldo);
                                newUmsatz.saldo = umsatzSaldo;
                                newUmsatz.hasSaldo = true;

                                newUmsatz.referenzId = UmsatzReferenz;

                                newUmsatz.GeschaeftsvorfallcodeSchluessel = gvTextSL;
                                newUmsatz.GeschaeftsvorfallcodeText = gvTextSLText;

                                bankkontoUmsaetze.bankkontoUmsaetze.Add(newUmsatz);
                            }
                        }
                        else
                        {
                            // The rejected line still advances lineCounter, so line numbers in
                            // later messages stay aligned with the file.
                            _tracer.TraceError("Zeile wird ignoriert, es wurden " + tokens.Length + " Spalten gefunden, erwartet werden " + _fieldConfiguration.MaxField + " Spalten.");
                        }

                        lineCounter++;
                    }

                    // Once the loop ends, the last statement is still open. After the last
                    // accepted row, saldo, curDate and auszugNrIst equal oldSaldo, oldDate and
                    // auszugNrSoll, because skipped rows change none of them.
                    if (bankkontoUmsaetze != null)
                    {
                        double endsaldo = 0;
                        Double.TryParse(saldo, NumberStyles.Float | NumberStyles.AllowThousands, new CultureInfo(GERMANCULTURE), out endsaldo);
                        bankkontoUmsaetze.bankkontoAbruf.endsaldo = endsaldo;
                        bankkontoUmsaetze.bankkontoAbruf.hasEndsaldo = true;                        
                        bankkontoUmsaetze.bankkontoAbruf.datumBisUtc = curDate.ToString(TIMESTAMPFORMAT);
                        SerializeUmsaetze(bankkontoUmsaetze, auszugNrIst, curDate);
                    }
                                        
                }
            }
        }

        /// <summary>
        /// File names follow IBAN_MMYYYY_number. For example, month 3 and statement 7 give IBAN_03
        /// followed by the year, then _7.proto, plus a matching .xml file.
        /// </summary>
        private void SerializeUmsaetze(Common.Business.Rechnungswesen.AOCBankingTools.Bankkontoumsaetze umsaetze, int auszugNr, DateTime buchDat)
        {
            if (umsaetze != null)
            {
                string filePath = _dstFolder + umsaetze.bankkonto.iban + "_" + string.Format("{0:D2}", buchDat.Month) + buchDat.Year + "_" + auszugNr + ".proto";
                string xmlFilePath = _dstFolder + "\\" + umsaetze.bankkonto.iban + "_" + string.Format("{0:D2}", buchDat.Month) + buchDat.Year + "_" + auszugNr + ".xml";
                // The IBAN comes straight from the input, so a value containing path segments
                // could resolve outside _dstFolder. In that case neither file is written and an
                // error is logged.
                if (!IsInDstFolder(filePath) || !IsInDstFolder(xmlFilePath))
                {
                    _tracer.TraceError("Kontoauszug wird ignoriert, der Dateiname aus IBAN " + umsaetze.bankkonto.iban + " liegt nicht im Zielverzeichnis.");
                    return;
                }
                // The .proto file is written first; if XML writing then throws, only the .proto
                // file exists.
                BankingUmsatzSerializer.Serialize(umsaetze, filePath);

                System.Xml.Serialization.XmlSerializer xmlSerializer = new System.Xml.Serialization.XmlSerializer(umsaetze.GetType());
                // FileMode.Create overwrites an existing file, so two statements with the same
                // IBAN, month, year and number leave only the later one.
                System.IO.FileStream fs = new System.IO.FileStream(xmlFilePath, System.IO.FileMode.Create);
                if (fs != null)
                {
                    xmlSerializer.Serialize(fs, umsaetze);
                    fs.Close();
                }
            }
        }

        /// <summary>
        /// Resolves both paths to absolute form and tests the prefix without regard to case. The
        /// separator appended to the base keeps a folder such as out from matching a sibling such
        /// as output.
        /// </summary>
        private bool IsInDstFolder(string filePath)
        {
            string baseFull = Path.GetFullPath(_dstFolder);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFull += Path.DirectorySeparatorChar;
            }
            string full = Path.GetFullPath(filePath);
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }
    }
}
