/*
 * Merges PayPal turnover fetches into semicolon-separated text files, one per account and month.
 * Convert first deserializes protobuf fetches from the "Orgabrufe PayPal" folder under the root
 * path. It groups them in a dictionary keyed by the SHA-1 of the account's iban plus the MMyyyy
 * month of the fetch's first booking. Only when that yields at least one group are the existing
 * .txt files in the Import folder read back into the same dictionary. WriteFiles then sorts each
 * group by fetch number, rewrites every group as Import\<key>.txt in code page 1252 and, if all
 * writes succeeded, moves the processed originals to the Sicherung folder. The dictionary and the
 * list of original paths are shared by these steps and nothing clears them, so the steps run in
 * this order within one Convert call.
 */
namespace Dorrinex.Business.ReWe.Import
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.IO;
    using System.Security.Cryptography;

    using Dorrinex.Business.ReWe.Base;

    using Common.Business.Rechnungswesen.AOCBankingTools;

    using ProtoBuf;
    using System.Globalization;

    /// <summary>
    /// The aoc pay pal turnovers processor.
    /// </summary>
    public class AOCPayPalTurnoversProcessor
    {
        #region Private Fields

        /// <summary>
        /// The pay pal turnovers root path.
        /// </summary>
        private string _payPalTurnoversRootPath;

        /// <summary>
        /// The tracer.
        /// </summary>
        private AOCBankingProcessorLogWriter _tracer;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AOCPayPalTurnoversProcessor"/> class.
        /// </summary>
        /// <param name="payPalTurnoversRootPath">
        /// The pay pal turnovers root path.
        /// </param>
        /// <param name="logFile">
        /// The log file.
        /// </param>
        /// <param name="fullTrace">
        /// The full trace.
        /// </param>
        public AOCPayPalTurnoversProcessor(string payPalTurnoversRootPath, string logFile, string fullTrace)
        {
            this._payPalTurnoversRootPath = payPalTurnoversRootPath;
            // The root must end in a backslash because WriteFiles and CreateBackup append folder
            // names such as Import\ by plain string concatenation; a root ending in PayPal becomes
            // PayPal\. A null root throws here.
            if (!this._payPalTurnoversRootPath.EndsWith("\\"))
            {
                this._payPalTurnoversRootPath += "\\";
            }

            // Only the exact string "1" selects the level that includes warnings and informations;
            // any other value, null included, selects ERRORS.
            if ("1" == fullTrace)
            {
                this._tracer = new AOCBankingProcessorLogWriter(logFile, AOCBankingProcessorLogWriter.LogLevel.ERRORSWARNINGSINFORMATIONS);
            }
            else
            {
                this._tracer = new AOCBankingProcessorLogWriter(logFile, AOCBankingProcessorLogWriter.LogLevel.ERRORS);
            }
        }

        #endregion

        #region Constants and Fields

        /// <summary>
        /// The gemandateformat.
        /// </summary>
        public const string GERMANDATEFORMAT = "dd.MM.yyyy";

        /// <summary>
        /// The gemanculture.
        /// </summary>
        public const string GERMANCULTURE = "de-DE";

        /// <summary>
        /// The import.
        /// </summary>
        public const string IMPORT = "Import";

        /// <summary>
        /// The orgabrufe pay pal.
        /// </summary>
        public const string ORIGINALABRUFE = "Orgabrufe PayPal";

        /// <summary>
        /// The sicherung.
        /// </summary>
        public const string SICHERUNG = "Sicherung";

        /// <summary>
        /// The timestampformat.
        /// </summary>
        public const string TIMESTAMPFORMAT = "yyyy-MM-ddTHH:mm:ssZ[UTC]";

        /// <summary>
        /// The anfangssaldo.
        /// </summary>
        public const string ANFANGSSALDO = "ANFANGSSALDO";

        /// <summary>
        /// The endsaldo.
        /// </summary>
        public const string ENDSALDO = "ENDSALDO";

        /// <summary>
        /// The source exist.
        /// </summary>
        public const string SOURCEEXISTING = "EXISTING";

        /// <summary>
        /// The orga id.
        /// </summary>
        public const string ORGAID = "OrganizationId";

        /// <summary>
        /// The mm yyyy.
        /// </summary>
        public const string MMYYYY = "MMyyyy";

        /// <summary>
        /// The fieldseparator.
        /// </summary>
        public const string FIELDSEPARATOR = ";";

        /// <summary>
        /// The pay pal turnovers.
        /// </summary>
        private Dictionary<string, List<PayPalTurnovers>> _payPalTurnovers = new Dictionary<string, List<PayPalTurnovers>>();

        /// <summary>
        /// The original files.
        /// </summary>
        private List<string> _originalFiles = new List<string>();
        #endregion

        #region Methods

        /// <summary>
        /// The convert.
        /// </summary>
        /// <param name="errorMessages">
        /// The error messages.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public bool Convert(ref string errorMessages)
        {
            // AnalyzeNewFiles has no branch that sets its result to false, so whether merging
            // happens depends on whether any new fetch was grouped.
            bool result = AnalyzeNewFiles();
            if (result && _payPalTurnovers.Count > 0)
            {
                // Existing files are added to the same dictionary, including files whose key has
                // no new data, so every existing Import file is rewritten by WriteFiles in this
                // run.
                result = AnalyzeExistingFiles();
                if (result)
                {
                    // WriteFiles is skipped when any existing file failed to read, so no Import
                    // file is rewritten and no original is moved.
                    result = WriteFiles();
                }
            }
            else
            {
                // Reached when no new fetch was grouped; nothing is read from Import, written or
                // moved then.
                this._tracer.TraceInfo("Keine neuen PayPal-Dateien vorhanden, es findet keine Zusammenführung statt.");
            }

            // Whatever errors the tracer returns are joined into errorMessages, one per line.
            List<string> errors = this._tracer.GetErrors();
            StringBuilder builder = new StringBuilder();
            foreach (string error in errors)
            {
                // Line feeds inside one error are removed so each error occupies a single line of
                // errorMessages.
                builder.AppendLine(error.Replace("\n", ""));
            }

            errorMessages = builder.ToString();
            // The result is true when there were no new files, since nothing then changes it.
            return result;
        }

        /// <summary>
        /// The get sha 1 string.
        /// </summary>
        /// <param name="phrase">
        /// The phrase.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        public string GetSHA1String(string phrase)
        {
            SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
            // The phrase is lowercased before hashing, so account names differing only in case map
            // to the same key. BitConverter gives pairs like "3F-2A"; removing the dashes leaves
            // 40 upper-case hex digits with no underscore, so a key built from it splits into
            // exactly two parts in GetKey. A null phrase throws.
            return BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(phrase.ToLower()))).Replace("-", string.Empty);
        }

        /// <summary>
        /// The analyze existing files.
        /// </summary>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        private bool AnalyzeExistingFiles()
        {
            bool result = true;
            // Path.Combine here and the concatenated root + "Import\" in WriteFiles point to the
            // same folder because the constructor guaranteed the trailing backslash.
            string path = Path.Combine(_payPalTurnoversRootPath, IMPORT);
            this._tracer.TraceInfo("Bereits existierende Import-Files im Ordner " + path + " werden eingelesen.");

            // A missing Import folder is normal before the first write and leaves result true.
            if (Directory.Exists(path))
            {
                foreach (string filePath in Directory.EnumerateFiles(path))
                {
                    // The remaining short name (the file name without its folder) is what GetKey
                    // parses.
                    string shortFileName = Path.GetFileName(filePath);
                    this._tracer.TraceInfo("Datei gefunden: " + shortFileName);
                    // The extension check ignores case; any other file is traced and skipped
                    // without changing result.
                    if (shortFileName.EndsWith(".txt", true, null))
                    {
                        string key;
                        // A name that does not split into exactly two parts at '_' is skipped with
                        // a warning from GetKey.
                        if (this.GetKey(shortFileName, out key))
                        {
                            List<PayPalTurnovers> listUmsaetze = null;
                            this._tracer.TraceInfo("Suchen einer passenden Liste für Schlüssel: " + key);
                            // When the key matches a group built from new fetches, this file's
                            // fetches are appended to that group's list, so old and new fetches
                            // are written together; otherwise the file becomes a group of its own.
                            if (!FindMatchingList(key, out listUmsaetze))
                            {
                                listUmsaetze = new List<PayPalTurnovers>();
                                this._payPalTurnovers.Add(key, listUmsaetze);
                                this._tracer.TraceInfo("Keine Liste gefunden, Neuanlage für den Schlüssel: " + key);
                            }

                            if (listUmsaetze != null)
                            {
                                this._tracer.TraceInfo("Versuch, die Datei " + filePath + " zum Lesen zu öffnen.");
                                // Any exception while opening or parsing this file is caught
                                // below, so one bad file does not stop the remaining files from
                                // being read.
                                try
                                {
                                    // Code page 1252 matches the encoding WriteDORRINEXUmsaetze
                                    // uses, so names and purposes survive a read and write round
                                    // trip.
                                    using (StreamReader reader = new StreamReader(filePath, Encoding.GetEncoding(1252)))
                                    {
                                        // State carried from line to line: fetchCheck holds the
                                        // previous line's fetch number and orderNumber counts the
                                        // turnovers within the current fetch.
                                        int fetch = 0;
                                        int fetchCheck = 0;
                                        double balance = 0;
                                        int orderNumber = 0;
                                        PayPalTurnovers payPalTurnovers = null;
                                        while (!reader.EndOfStream)
                                        {
                                            // Fields are split at every ';'. CreateTurnoverLine
                                            // removes ';' from names and purposes so that a line
                                            // keeps its column count. A line with fewer columns
                                            // than an index used below throws
                                            // IndexOutOfRangeException, which the catch turns into
                                            // a failed read.
                                            string[] parts = reader.ReadLine().Split(new char[] { ';' });
                                            // The balance is parsed with de-DE rules, so
                                            // "1.234,56" gives 1234.56; an empty or unparsable
                                            // column leaves 0 because TryParse sets its out value
                                            // to 0 on failure.
                                            double.TryParse(parts[WellknownAOCPayPalTurnoverFields.BALANCE], NumberStyles.Float | NumberStyles.AllowThousands, new CultureInfo(GERMANCULTURE), out balance);

                                            // An unparsable fetch number becomes 0, the same as a
                                            // line that really holds fetch 0.
                                            int.TryParse(parts[WellknownAOCPayPalTurnoverFields.FETCHNUMBER], out fetch);
                                            // A new fetch starts on the first line and whenever the fetch number changes
                                            // from the previous line. Lines of one fetch are
                                            // therefore expected to be contiguous, which holds for
                                            // files this class writes after sorting.
                                            if (payPalTurnovers == null || fetch != fetchCheck)
                                            {
                                                payPalTurnovers = new PayPalTurnovers();
                                                payPalTurnovers.bankaccount = new BankAccount();
                                                payPalTurnovers.bankaccount.bankCode = "PAYPAL";
                                                payPalTurnovers.bankaccount.bic = "PAYPAL";
                                                payPalTurnovers.bankaccount.bankingServiceProvider = 3;
                                                // The account name column fills both iban and
                                                // accountNumber; iban is the value
                                                // CreateTurnoverLine writes back into the first
                                                // column.
                                                payPalTurnovers.bankaccount.iban = parts[WellknownAOCPayPalTurnoverFields.PAYPALACCOUNTNAME];
                                                payPalTurnovers.bankaccount.accountNumber = parts[WellknownAOCPayPalTurnoverFields.PAYPALACCOUNTNAME];
                                                payPalTurnovers.fetch = new Fetch();
                                                payPalTurnovers.fetch.fetchNumber = fetch;
                                                // Marking the source as EXISTING makes
                                                // CreateTurnoverLine write the stored amount
                                                // unchanged and makes WriteDORRINEXUmsaetze emit no
                                                // fee line, because fee lines from the earlier run
                                                // are already in the file as ordinary turnovers.
                                                payPalTurnovers.fetch.source = SOURCEEXISTING;
                                                payPalTurnovers.fetch.organizationId = ORGAID;
                                                payPalTurnovers.fetch.referenceId = parts[WellknownAOCPayPalTurnoverFields.FETCHREFERENCEID];
                                                // The number is remembered to detect the next
                                                // change, and turnover numbering restarts at 0 for
                                                // the new fetch.
                                                fetchCheck = fetch;
                                                orderNumber = 0;
                                                listUmsaetze.Add(payPalTurnovers);
                                            }

                                            string subject = parts[WellknownAOCPayPalTurnoverFields.PURPOSE];
                                            // Balance lines are not kept as turnovers. They are
                                            // folded back into the fetch's start and end balance
                                            // so that WriteDORRINEXUmsaetze can regenerate them
                                            // without duplicating rows.
                                            if (!subject.Equals(ANFANGSSALDO) && !subject.Equals(ENDSALDO))
                                            {
                                                PayPalTurnover payPalTurnover = new PayPalTurnover();
                                                double amount = 0;
                                                // Amounts use the same de-DE parsing as the balance;
                                                // a failed parse leaves 0.
                                                double.TryParse(parts[WellknownAOCPayPalTurnoverFields.AMOUNT], NumberStyles.Float | NumberStyles.AllowThousands, new CultureInfo(GERMANCULTURE), out amount);
                                                payPalTurnover.amount = amount;
                                                // An empty date column leaves the turnover's date
                                                // unset. A non-empty date must be exactly
                                                // dd.MM.yyyy, otherwise ParseExact throws a
                                                // FormatException and the whole file counts as
                                                // failed.
                                                if (parts[WellknownAOCPayPalTurnoverFields.BOOKINGDATEUTC].Length > 0)
                                                {
                                                    DateTime bookingDate = DateTime.ParseExact(parts[WellknownAOCPayPalTurnoverFields.BOOKINGDATEUTC], GERMANDATEFORMAT, new CultureInfo(GERMANCULTURE));
                                                    // The date is stored in the timestamp format that
                                                    // new fetches use, so 15.03.2024 becomes
                                                    // 2024-03-15T00:00:00Z[UTC] and CreateTurnoverLine
                                                    // can parse old and new turnovers alike.
                                                    payPalTurnover.bookingDateUtc = bookingDate.ToString(TIMESTAMPFORMAT);
                                                }

                                                if (parts[WellknownAOCPayPalTurnoverFields.VALUEDATEUTC].Length > 0)
                                                {
                                                    DateTime valueDate = DateTime.ParseExact(parts[WellknownAOCPayPalTurnoverFields.VALUEDATEUTC], GERMANDATEFORMAT, new CultureInfo(GERMANCULTURE));
                                                    payPalTurnover.valueDateUtc = valueDate.ToString(TIMESTAMPFORMAT);
                                                }

                                                payPalTurnover.name = parts[WellknownAOCPayPalTurnoverFields.NAME];
                                                // Only ordinary turnovers advance the counter,
                                                // starting at 0 in each fetch; balance lines do not.
                                                payPalTurnover.orderNumber = orderNumber++;
                                                payPalTurnover.referenceId = parts[WellknownAOCPayPalTurnoverFields.TURNOVERREFERENCEID];
                                                payPalTurnover.currency = parts[WellknownAOCPayPalTurnoverFields.CURRENCY];
                                                payPalTurnover.purpose = subject;
                                                payPalTurnover.balance = balance;
                                                // Every reread turnover is flagged as having a
                                                // balance, whether or not its balance column held a
                                                // value.
                                                payPalTurnover.hasBalance = true;
                                                payPalTurnover.transactionCodeText = parts[WellknownAOCPayPalTurnoverFields.TRANSACTIONCODETEXT];
                                                payPalTurnover.transactionCode = parts[WellknownAOCPayPalTurnoverFields.TRANSACTIONCODE];
                                                payPalTurnover.otherPartyAccount = parts[WellknownAOCPayPalTurnoverFields.OTHERPARTYACCOUNT];
                                                payPalTurnovers.turnover.Add(payPalTurnover);
                                            }
                                            else
                                            {
                                                // An empty date column gives an empty from or to
                                                // date, which CreateTurnoverLine then writes as an
                                                // empty column.
                                                string bookingDateUtc = "";
                                                if (parts[WellknownAOCPayPalTurnoverFields.BOOKINGDATEUTC].Length > 0)
                                                {
                                                        bookingDateUtc = DateTime.ParseExact(parts[WellknownAOCPayPalTurnoverFields.BOOKINGDATEUTC], GERMANDATEFORMAT, new CultureInfo(GERMANCULTURE)).ToString(TIMESTAMPFORMAT);
                                                }

                                                if (subject.Equals(ANFANGSSALDO))
                                                {
                                                    // If a fetch has several start or end lines, the
                                                    // last one read wins.
                                                    payPalTurnovers.fetch.startBalance = balance;
                                                    payPalTurnovers.fetch.hasStartBalance = true;
                                                    payPalTurnovers.fetch.fromDateUtc = bookingDateUtc;
                                                }
                                                else if (subject.Equals(ENDSALDO))
                                                {
                                                    payPalTurnovers.fetch.endBalance = balance;
                                                    payPalTurnovers.fetch.hasEndBalance = true;
                                                    payPalTurnovers.fetch.toDateUtc = bookingDateUtc;
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    this._tracer.TraceError(ex, "Beim Lesen der bereits existierenden Import-Datei " + filePath + " ist ein Fehler aufgetreten. Details finden Sie in der Datei " + this._tracer.GetLogFileName());
                                    // One failed file makes result false so that Convert writes
                                    // nothing, but the loop goes on so that problems in the
                                    // remaining files are logged as well.
                                    result = false;
                                }
                            }
                        }
                    }
                    else
                    {
                        this._tracer.TraceInfo("Datei wird ignoriert. (Die Datei endet nicht mit der Dateinamenerweiterung \".txt\")");
                    }
                }
            }
            else
            {
                // Not an error: the new fetches are then written into fresh files.
                this._tracer.TraceInfo("Es existieren noch keine PayPal-Importdateien.");
            }

            return result;
        }

        /// <summary>
        /// The generate key.
        /// </summary>
        /// <param name="file">
        /// The file.
        /// </param>
        /// <param name="key">
        /// The key.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        private bool GenerateKey(string file, out string key)
        {
            bool result = false;
            key = null;
            if (file != null)
            {
                file = file.Replace(".txt", "");
                file = file.Replace(".TXT", "");
                // For a name like <account>_032024, the account part is hashed with GetSHA1String,
                // giving the same key form that AnalyzeNewFiles builds from an iban and a month.
                // An account part that contains '_' gives more than two parts and is rejected.
                string[] parts = file.Split(new char[] { '_' });
                if (parts.Length == 2)
                {
                    string hash = this.GetSHA1String(parts[0]);
                    key = hash + "_" + parts[1];
                    result = true;
                }
                else
                {
                    this._tracer.TraceWarning("Der Aufbau des Dateinamens " + file + " ist nicht korrekt, die Datei wird ignoriert.");
                }
            }

            return result;
        }

        /// <summary>
        /// The get key.
        /// </summary>
        /// <param name="file">
        /// The file.
        /// </param>
        /// <param name="key">
        /// The key.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        private bool GetKey(string file, out string key)
        {
            bool result = false;
            key = null;
            if (file != null)
            {
                file = file.Replace(".txt", "");
                file = file.Replace(".TXT", "");
                // Once exactly one '_' remains, the name is used as the key unchanged, e.g. <40
                // hex digits>_032024, which is the form of the file names WriteFiles produces from
                // the keys.
                string[] parts = file.Split(new char[] { '_' });
                if (parts.Length == 2)
                {
                    key = file;
                    result = true;
                }
                else
                {
                    this._tracer.TraceWarning("Der Aufbau des Dateinamens " + file + " ist nicht korrekt, die Datei wird ignoriert.");
                }
            }

            return result;
        }

        /// <summary>
        /// The find matching list.
        /// </summary>
        /// <param name="key">
        /// The key.
        /// </param>
        /// <param name="payPalTurnovers">
        /// The pay pal turnovers.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        private bool FindMatchingList(string key, out List<PayPalTurnovers> payPalTurnovers)
        {
            bool result = false;
            // The out value is null whenever false is returned: a null key skips the lookup, and a
            // missed TryGetValue sets it to its default.
            payPalTurnovers = null;

            // Can a matching list of turnovers be found for the key?
            if (key != null
                && this._payPalTurnovers.TryGetValue(key, out payPalTurnovers))
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// The analyze new files.
        /// </summary>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        private bool AnalyzeNewFiles()
        {
            bool result = true;
            string path = Path.Combine(_payPalTurnoversRootPath, ORIGINALABRUFE);
            // This variable is passed by ref to every Deserialize call, so each call receives
            // whatever the previous file left in it.
            PayPalTurnovers payPalTurnovers = null;
            if (Directory.Exists(path))
            {
                // Every file in the folder is tried, whatever its extension; files that cannot be
                // parsed as protobuf are skipped below.
                foreach (string filePath in Directory.EnumerateFiles(path))
                {
                    try
                    {
                        this._tracer.TraceInfo("Datei " + filePath + " wird deserialisiert.");
                        if (PayPalTurnoverSerializer.Deserialize(filePath, ref payPalTurnovers) == true)
                        {
                            // Every file that deserialized is recorded for the move to Sicherung,
                            // even if it holds no turnovers and is therefore not grouped.
                            _originalFiles.Add(filePath);
                            if (payPalTurnovers != null)
                            {
                                var turnoverEnumerator = payPalTurnovers.turnover.GetEnumerator();
                                // A fetch with no turnovers, or with a null first turnover,
                                // contributes nothing to the output.
                                if (turnoverEnumerator.MoveNext())
                                {
                                    PayPalTurnover firstPayPalTurnover = turnoverEnumerator.Current;
                                    if (firstPayPalTurnover != null)
                                    {
                                        string key = this.GetSHA1String(payPalTurnovers.bankaccount.iban) + "_";
                                        // A first booking of 2024-03-15T00:00:00Z[UTC] gives the
                                        // month 032024 and the key <hash>_032024. The whole fetch
                                        // goes into that month's group even if later turnovers
                                        // fall into another month. A booking date not in
                                        // TIMESTAMPFORMAT throws a FormatException, which the
                                        // ProtoException handler below does not catch, so it
                                        // leaves Convert.
                                        DateTime bookingDate = DateTime.ParseExact(firstPayPalTurnover.bookingDateUtc, TIMESTAMPFORMAT, new CultureInfo(GERMANCULTURE));
                                        key = key + bookingDate.ToString(MMYYYY);
                                        this._tracer.TraceInfo("Suchen einer passenden Liste für Schlüssel: " + key);
                                        List<PayPalTurnovers> listUmsaetze;
                                        if (!FindMatchingList(key, out listUmsaetze))
                                        {
                                            listUmsaetze = new List<PayPalTurnovers>();
                                            this._payPalTurnovers.Add(key, listUmsaetze);
                                            this._tracer.TraceInfo("Keine Liste gefunden, Neuanlage für den Schlüssel: " + key);
                                        }

                                        // The deserialized object itself is stored;
                                        // WriteDORRINEXUmsaetze later inserts the balance lines
                                        // into its turnover list.
                                        listUmsaetze.Add(payPalTurnovers);

                                        this._tracer.TraceInfo("Datei " + filePath + " wurde erfolgreich analysiert.");
                                    }
                                }
                            }
                        }
                    }
                    catch (ProtoException)
                    {
                        // Only parse failures are tolerated here. result stays true, and the file
                        // is neither grouped nor moved.
                        this._tracer.TraceWarning("Die Datei " + filePath + " wird ignoriert, da es sich nicht um eine valide PayPal-Umsatzdatei handelt.");
                    }
                }
            }
            else
            {
                this._tracer.TraceInfo("Der Originalabrufordner " + path + " ist nicht vorhanden.");
            }

            return result;
        }

        /// <summary>
        /// The sort umsaetze.
        /// </summary>
        private void SortUmsaetze()
        {
            this._tracer.TraceInfo("Sortieren der Listen nach Abrufnummer.");
            foreach (KeyValuePair<string, List<PayPalTurnovers>> kvp in this._payPalTurnovers)
            {
                this._tracer.TraceInfo("Sortiere Liste für Schlüssel " + kvp.Key);
                List<PayPalTurnovers> listUmsaetze = kvp.Value;
                if (listUmsaetze != null)
                {
                    // Ascending fetch numbers place the lines of each fetch next to each other in
                    // the written file, which AnalyzeExistingFiles relies on when it splits
                    // fetches. List.Sort is not stable, so fetches with equal numbers may change
                    // their relative order.
                    listUmsaetze.Sort((x1, x2) => (x1.fetch.fetchNumber).CompareTo(x2.fetch.fetchNumber));
                }
            }
        }

        /// <summary>
        /// The write files.
        /// </summary>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        private bool WriteFiles()
        {
            bool result = true;

            // Sortiere die Abrufe nach Abrufnummer.
            this.SortUmsaetze();
            // The folder is created when AnalyzeExistingFiles found none, so the first run can
            // write its files.
            if (!Directory.Exists(this._payPalTurnoversRootPath + @"Import\"))
            {
                this._tracer.TraceInfo("Der Ordner " + this._payPalTurnoversRootPath + @"Import\" + " existiert noch nicht und wird angelegt.");
                Directory.CreateDirectory(this._payPalTurnoversRootPath + @"Import\");
            }

            foreach (KeyValuePair<string, List<PayPalTurnovers>> kvp in this._payPalTurnovers)
            {
                List<PayPalTurnovers> listUmsaetze = kvp.Value;
                if (listUmsaetze != null)
                {
                    this._tracer.TraceInfo("Schreibe Datei " + this._payPalTurnoversRootPath + @"Import\" + kvp.Key + ".txt");
                    // The file names are the dictionary keys, so on the next run GetKey turns them
                    // back into the same keys and new fetches join the right file.
                    string outputPath = this._payPalTurnoversRootPath + @"Import\" + kvp.Key + ".txt";
                    // WriteDORRINEXUmsaetze is called before the && so that every group is written
                    // even after an earlier failure, while any single failure still makes result
                    // false.
                    result = WriteDORRINEXUmsaetze(listUmsaetze, outputPath) && result;
                }
            }

            if (result)
            {
                // Originals are moved only when every group was written; otherwise they stay in
                // their folder.
                this.CreateBackup();
            }

            return result;
        }

        /// <summary>
        /// The create backup.
        /// </summary>
        private void CreateBackup()
        {
            this._tracer.TraceInfo("Verschieben der Originalabrufe in das Verzeichnis " + this._payPalTurnoversRootPath + @"Sicherung\");
            // The backup folder is created on demand.
            string outputPath = this._payPalTurnoversRootPath + @"Sicherung\";
            if (!Directory.Exists(outputPath))
            {
                Directory.CreateDirectory(outputPath);
            }

            foreach (string filePath in this._originalFiles)
            {
                // Only the file name is kept, so all originals end up directly inside Sicherung.
                string outputFullPath = outputPath + Path.GetFileName(filePath);
                string originalsFolder = this._payPalTurnoversRootPath + @"Orgabrufe PayPal\";
                outputFullPath = outputFullPath.Replace(originalsFolder, "");
                Exception copyError = null;
                try
                {
                    // Overwriting is allowed so that a file of the same name already in Sicherung
                    // does not block the move.
                    File.Copy(filePath, outputFullPath, true);
                }
                catch (Exception ex)
                {
                    copyError = ex;
                }
                finally
                {
                    // The original is deleted only when the copy succeeded. Leaving it in the
                    // originals folder would import its turnovers a second time on the next run,
                    // which is why the error message asks for a manual move.
                    if (copyError == null)
                    {
                        File.Delete(filePath);
                    }
                    else
                    {
                        // The error is recorded and the loop goes on with the next original.
                        this._tracer.TraceError(copyError, "Die Abrufdatei " + filePath + " konnte nicht nach " + outputFullPath + " verschoben werden, stellen Sie sicher, dass die Datei vor dem erneuten Aufruf des PayPal-Imports verschoben wird!");
                    }
                }
            }
        }

        /// <summary>
        /// The create turnover line.
        /// </summary>
        /// <param name="umsatz">
        /// The turnover.
        /// </param>
        /// <param name="umsaetze">
        /// The turnovers of the fetch.
        /// </param>
        /// <param name="createFeeLine">
        /// Whether the fee line is created.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        private string CreateTurnoverLine(PayPalTurnover umsatz, PayPalTurnovers umsaetze, bool createFeeLine)
        {
            // Builds one line of 14 columns in this order: account, booking date, value date,
            // fetch number, name, amount, currency, purpose, turnover reference, fetch reference,
            // transaction code, transaction code text, other party account and balance.
            // AnalyzeExistingFiles reads these columns back through the
            // WellknownAOCPayPalTurnoverFields indices, so the order here and those indices must
            // agree.
            CultureInfo ci = new CultureInfo(GERMANCULTURE);
            StringBuilder builder = new StringBuilder();
            builder.Append(umsaetze.bankaccount.iban);
            builder.Append(FIELDSEPARATOR);
            // Empty dates produce an empty column. The balance lines get their dates from the
            // fetch's from and to dates.
            if (umsatz.bookingDateUtc != null
                    && umsatz.bookingDateUtc.Length > 0)
            {
                // Dates must be in TIMESTAMPFORMAT and are written as dd.MM.yyyy, so
                // 2024-03-15T00:00:00Z[UTC] becomes 15.03.2024.
                DateTime bookingDate = DateTime.ParseExact(umsatz.bookingDateUtc, TIMESTAMPFORMAT, ci);
                builder.Append(bookingDate.ToString(GERMANDATEFORMAT));
            }
            builder.Append(FIELDSEPARATOR);

            if (umsatz.valueDateUtc != null
                    && umsatz.valueDateUtc.Length > 0)
            {
                DateTime valueDate = DateTime.ParseExact(umsatz.valueDateUtc, TIMESTAMPFORMAT, ci);
                builder.Append(valueDate.ToString(GERMANDATEFORMAT));
            }
            builder.Append(FIELDSEPARATOR);

            // The fetch number is written on every line, balance lines included, so that rereading
            // can group the lines by it.
            builder.Append(umsaetze.fetch.fetchNumber);
            builder.Append(FIELDSEPARATOR);
            string name = umsatz.name;
            // Removing ';' and turning line breaks into spaces keeps the name in one column of one
            // line. A null name throws here.
            name = name.Replace(FIELDSEPARATOR, "");
            name = name.Replace("\r\n", " ");
            name = name.Replace("\n", " ");
            builder.Append(name);
            builder.Append(FIELDSEPARATOR);

            if (createFeeLine)
            {
                // The fee line carries the raw fee with its own sign.
                builder.Append(umsatz.amountFee.ToString(new CultureInfo(GERMANCULTURE)));
            }
            else
            {
                // Balance lines leave the amount column empty; their value goes into the last
                // column instead.
                if (umsatz.purpose != ANFANGSSALDO
                    && umsatz.purpose != ENDSALDO)
                {
                    if (umsaetze.fetch.source != SOURCEEXISTING)
                    {
                        // For new fetches the amount is net plus fee, with the fee forced to the
                        // sign of the net amount. A net of -10.00 with a fee of 0.35 gives -10,35,
                        // and a net of 20.00 with a fee of -0.58 gives 20,58. Adding in decimal
                        // keeps sums like 0.1 + 0.2 printing as 0,3.
                        decimal fee = Math.Abs((decimal)umsatz.amountFee);
                        decimal amount = (decimal)umsatz.amountNet;
                        if (amount.CompareTo(decimal.Zero) < 0)
                        {
                            fee = -fee;
                        }

                        decimal result = amount + fee;
                        builder.Append(result.ToString(new CultureInfo(GERMANCULTURE)));
                    }
                    else
                    {
                        // Reread turnovers already hold the final amount, and their fee lines were
                        // stored as separate turnovers, so the amount is written unchanged.
                        builder.Append(umsatz.amount.ToString(new CultureInfo(GERMANCULTURE)));
                    }
                }
            }

            builder.Append(FIELDSEPARATOR);
            builder.Append(umsatz.currency);
            builder.Append(FIELDSEPARATOR);
            string purpose = umsatz.purpose;
            purpose = purpose.Replace(FIELDSEPARATOR, "");
            purpose = purpose.Replace("\r\n", " ");
            purpose = purpose.Replace("\n", " ");
            if (createFeeLine)
            {
                // The fee line reuses the turnover's columns but replaces the purpose with a fixed
                // text. On a later read it becomes an ordinary turnover with that purpose.
                purpose = "Paypalgebuehr";
            }

            builder.Append(purpose);
            builder.Append(FIELDSEPARATOR);
            builder.Append(umsatz.referenceId);
            builder.Append(FIELDSEPARATOR);
            // The fetch reference on every line lets a reread line restore its fetch's
            // referenceId.
            builder.Append(umsaetze.fetch.referenceId);
            builder.Append(FIELDSEPARATOR);
            builder.Append(umsatz.transactionCode);

            builder.Append(FIELDSEPARATOR);
            builder.Append(umsatz.transactionCodeText);

            builder.Append(FIELDSEPARATOR);
            builder.Append(umsatz.otherPartyAccount);

            builder.Append(FIELDSEPARATOR);
            // Only balance lines fill this column, formatted with de-DE, so 1234.5 becomes 1234,5.
            if (umsatz.purpose == ANFANGSSALDO
                || umsatz.purpose == ENDSALDO)
            {
                builder.Append(umsatz.balance.ToString(new CultureInfo(GERMANCULTURE)));
            }

            return builder.ToString();
        }

        /// <summary>
        /// The write dorrinexumsaetze.
        /// </summary>
        /// <param name="listUmsaetze">
        /// The list of turnovers.
        /// </param>
        /// <param name="outputPath">
        /// The output path.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        private bool WriteDORRINEXUmsaetze(List<PayPalTurnovers> listUmsaetze, string outputPath)
        {
            bool success = true;
            try
            {
                // The file is overwritten rather than appended to, because the group's list
                // already holds the fetches previously read from it.
                using (StreamWriter outputFile = new StreamWriter(outputPath, false, Encoding.GetEncoding(1252)))
                {
                    foreach (PayPalTurnovers umsaetze in listUmsaetze)
                    {
                        // The start and end balance lines are rebuilt from the fetch on each write
                        // rather than kept as turnovers, matching how AnalyzeExistingFiles folds
                        // them into the fetch. Their dates come from the fetch's from and to
                        // dates, which may be empty.
                        PayPalTurnover startSaldoAbruf = new PayPalTurnover();
                        startSaldoAbruf.amount = 0;
                        startSaldoAbruf.bookingDateUtc = umsaetze.fetch.fromDateUtc;
                        startSaldoAbruf.valueDateUtc = umsaetze.fetch.fromDateUtc;
                        startSaldoAbruf.name = "";
                        startSaldoAbruf.orderNumber = 0;
                        startSaldoAbruf.balance = umsaetze.fetch.startBalance;
                        startSaldoAbruf.hasBalance = true;
                        startSaldoAbruf.referenceId = "";
                        startSaldoAbruf.purpose = ANFANGSSALDO;
                        startSaldoAbruf.currency = "";
                        startSaldoAbruf.transactionCode = "";
                        startSaldoAbruf.transactionCodeText = "";
                        startSaldoAbruf.otherPartyAccount = "";

                        PayPalTurnover endSaldoAbruf = new PayPalTurnover();
                        endSaldoAbruf.amount = 0;
                        endSaldoAbruf.bookingDateUtc = umsaetze.fetch.toDateUtc;
                        endSaldoAbruf.valueDateUtc = umsaetze.fetch.toDateUtc;
                        endSaldoAbruf.name = "";
                        endSaldoAbruf.orderNumber = 0;
                        endSaldoAbruf.balance = umsaetze.fetch.endBalance;
                        endSaldoAbruf.hasBalance = true;
                        endSaldoAbruf.referenceId = "";
                        endSaldoAbruf.purpose = ENDSALDO;
                        endSaldoAbruf.currency = "";
                        endSaldoAbruf.transactionCode = "";
                        endSaldoAbruf.transactionCodeText = "";
                        endSaldoAbruf.otherPartyAccount = "";

                        // The insert and the add change the fetch's own turnover list, so the
                        // balance lines remain in memory after writing; WriteFiles writes each
                        // group once per run.
                        umsaetze.turnover.Insert(0, startSaldoAbruf);
                        umsaetze.turnover.Add(endSaldoAbruf);

                        foreach (PayPalTurnover umsatz in umsaetze.turnover)
                        {
                            string line = this.CreateTurnoverLine(umsatz, umsaetze, false);
                            outputFile.WriteLine(line);
                            // Fee lines are produced only for new fetches with a non-zero fee, and
                            // each follows its turnover line directly. A net of -10.00 with a fee
                            // of 0.35 writes -10,35 and then a Paypalgebuehr line with 0,35.
                            if (umsaetze.fetch.source != SOURCEEXISTING)
                            {
                                if (umsatz.amountFee.CompareTo(0d) != 0
                                    && umsatz.purpose != ANFANGSSALDO
                                    && umsatz.purpose != ENDSALDO)
                                {
                                    string feeLine = this.CreateTurnoverLine(umsatz, umsaetze, true);
                                    outputFile.WriteLine(feeLine);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while building or writing a line, such as a date that ParseExact
                // rejects, marks this file as failed and is logged.
                success = false;
                this._tracer.TraceError(ex, "Beim Schreiben der Import-Datei " + outputPath + " ist ein Fehler aufgetreten. Details finden Sie in der Datei " + this._tracer.GetLogFileName());
            }

            return success;
        }

        #endregion
    }
}
