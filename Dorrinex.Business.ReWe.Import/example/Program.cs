/*
 * Runs four demonstration steps in order against a freshly emptied temporary folder, printing what
 * each produced. The PayPal step writes two protobuf fetch files, runs the processor over them and
 * lists the Import and Sicherung folders. The RZ step writes a semicolon CSV, converts it and
 * prints each .proto statement. Its output folder is then zipped for the KontierungsBO step. The
 * last step inserts one statement row over ODBC and prints the view, catching any exception so
 * that a missing database only yields a message.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Odbc;
using System.IO;
using System.IO.Compression;
using System.Text;
using Common.Business.Rechnungswesen.AOCBankingTools;
using Dorrinex.Business.ReWe.Base;
using Dorrinex.Business.ReWe.Import;
using Dorrinex.InteropContainer.ReWe;

namespace AccountingImportExample
{
    /// <summary>
    /// Runs each job of the accounting import library on sample input it writes into a temporary folder and
    /// prints the result: PayPal merge, RZ turnover conversion, statement data for printing, bank statement view.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // UTF-8 without a byte order mark, so the umlauts in the sample names and German
            // labels print as characters instead of being mangled by the console code page.
            Console.OutputEncoding = new UTF8Encoding(false);
            // The trailing backslash matters, because every later path is built by plain string
            // concatenation such as root + @"paypal\".
            string root = Path.Combine(Path.GetTempPath(), "accounting-import-example") + @"\";
            // Deleting the folder first makes each run start empty, so only files from this run
            // are listed and ZipFile.CreateFromDirectory does not hit an existing archive.
            if (Directory.Exists(root))
                Directory.Delete(root, true);
            PayPalMerge(root + @"paypal\");
            // The order is required: StatementData zips the folder RzConversion returns, so it
            // must run after the conversion has written its files.
            string statements = RzConversion(root + @"rz\");
            StatementData(root, statements);
            BankStatementView();
        }

        private static void PayPalMerge(string paypalRoot)
        {
            Console.WriteLine("== PayPal merge (AOCPayPalTurnoversProcessor.Convert)");
            Directory.CreateDirectory(paypalRoot + @"Orgabrufe PayPal\");
            // The two fetches chain. The second starts on 2024-03-16, the day after the first
            // ends, and its start balance of 89.65 equals the first fetch's end balance.
            WriteFetch(paypalRoot + @"Orgabrufe PayPal\abruf1.bin", 1, "2024-03-01", "2024-03-15", 100.00, 89.65,
                       Turnover("2024-03-14", "Lieferant GmbH", -10.00, 0.35, "Rechnung 4711", "T1"));
            WriteFetch(paypalRoot + @"Orgabrufe PayPal\abruf2.bin", 2, "2024-03-16", "2024-03-31", 89.65, 108.77,
                       Turnover("2024-03-20", "Kunde Müller", 20.00, -0.88, "Bestellung 815", "T2"));
            string errors = "";
            bool ok = new AOCPayPalTurnoversProcessor(paypalRoot, paypalRoot + "paypal.log", "1").Convert(ref errors);
            Console.WriteLine("result: " + ok + ", errors: " + errors.Trim());
            foreach (string file in Directory.GetFiles(paypalRoot + "Import"))
            {
                Console.WriteLine(Path.GetFileName(file) + ":");
                Console.Write(File.ReadAllText(file, Encoding.GetEncoding(1252)));
            }
            Console.WriteLine("moved to Sicherung: " + string.Join(", ", Array.ConvertAll(Directory.GetFiles(paypalRoot + "Sicherung"), Path.GetFileName)));
        }

        private static PayPalTurnover Turnover(string date, string name, double net, double fee, string purpose, string reference)
        {
            return new PayPalTurnover
            {
                bookingDateUtc = date + "T12:00:00Z[UTC]", valueDateUtc = date + "T12:00:00Z[UTC]", name = name,
                amountNet = net, amountFee = fee, currency = "EUR", purpose = purpose, referenceId = reference
            };
        }

        private static void WriteFetch(string file, int number, string from, string to, double start, double end, PayPalTurnover turnover)
        {
            // Each fetch file holds one account, one fetch header with both balances flagged as
            // present, and exactly one turnover.
            var fetch = new PayPalTurnovers
            {
                bankaccount = new BankAccount { iban = "haendler@example.de", bankCode = "PAYPAL" },
                fetch = new Fetch
                {
                    fetchNumber = number, referenceId = "A" + number, fromDateUtc = from + "T00:00:00Z[UTC]", toDateUtc = to + "T23:59:59Z[UTC]",
                    startBalance = start, hasStartBalance = true, endBalance = end, hasEndBalance = true
                }
            };
            fetch.turnover.Add(turnover);
            using (FileStream stream = File.Create(file))
                ProtoBuf.Serializer.Serialize(stream, fetch);
        }

        private static string RzConversion(string folder)
        {
            Console.WriteLine("== RZ turnover conversion (AOCRZUmsatzConverter.Convert)");
            Directory.CreateDirectory(folder + @"out\");
            // The running balance in the last field checks out: 1.000,50 minus 10,35 is 990,15,
            // and plus 20,00 is 1010,15. The third row falls in April, the other two in March.
            File.WriteAllLines(folder + "umsaetze.csv", new[]
            {
                "DE02120300000000202051;202051;12030000;01.03.2024;;;0;EUR;ANFANGSSALDO;;AB1;;;5;1.000,50",
                "DE02120300000000202051;202051;12030000;14.03.2024;14.03.2024;Müller GmbH;-10,35;EUR;Rechnung 4711;U1;AB1;005;Lastschrift;5;990,15",
                "DE02120300000000202051;202051;12030000;02.04.2024;02.04.2024;Kunde;20,00;EUR;Gutschrift;U2;AB2;051;Überweisung;6;1010,15"
            }, Encoding.GetEncoding(1252));
            new AOCRZUmsatzConverter(folder + "umsaetze.csv", folder + "out", folder + "rz.log").Convert();
            // Only *.proto files are deserialized and printed; any other files in the folder are
            // ignored.
            foreach (string file in Directory.GetFiles(folder + "out", "*.proto"))
            {
                Bankkontoumsaetze auszug;
                using (FileStream stream = File.OpenRead(file))
                    auszug = ProtoBuf.Serializer.Deserialize<Bankkontoumsaetze>(stream);
                Console.WriteLine(Path.GetFileName(file) + " (+ .xml): Auszug " + auszug.bankkontoAbruf.lfdAbrufNr + ", Anfangssaldo " +
                                  auszug.bankkontoAbruf.anfangssaldo + ", Endsaldo " + auszug.bankkontoAbruf.endsaldo + ", Umsätze " +
                                  string.Join(" | ", auszug.bankkontoUmsaetze.ConvertAll(u => u.betrag + " " + u.name + " " + u.verwendungszweck)));
            }
            return folder + "out";
        }

        private static void StatementData(string root, string statements)
        {
            Console.WriteLine("== Statement data for printing (KontierungsBO, ImportView)");
            // The archive name combines bank code, account number and month/year (032024), as also
            // passed in the options below. The archive lies in root, outside the zipped folder, so
            // it does not include itself.
            string zip = root + "12030000_202051_032024.zip";
            ZipFile.CreateFromDirectory(statements, zip);
            var bo = new KontierungsBO();
            // Both option strings are key=value pairs separated by '?'. The booking date range
            // covers March 2024 only, although the RZ sample also contains an April row.
            bo.SetOptions("MdNr=12?File=" + zip + "?Ursprung=ImportView?BuDatMin=01.03.2024?BuDatMax=31.03.2024",
                          "BLZ=12030000?Name=Beispielbank?KontoNr=202051?IBAN=DE02120300000000202051?FibuKontoNr=1200?AuszugNr=5");
            foreach (BankInfo info in bo.GetBankInfo())
                Console.WriteLine("BankInfo: BLZ " + info.BLZ + ", Konto " + info.KontoNr + ", IBAN " + info.IBAN + ", FibuKonto " + info.FibuKontoNr +
                                  ", " + info.Monat + "/" + info.Jahr + ", " + info.BuDatMin + " - " + info.BuDatMax);
            foreach (KontoAuszugDS.AuszugTableRow row in bo.GetAuszugDataSet().AuszugTable.Rows)
                Console.WriteLine("AuszugTable: " + row.Typ + ", Mandant " + row.MandantenNr + ", " + row.Datum.ToShortDateString() + ", Auszug " +
                                  row.Auszugsnummer + ", " + row.Verwendungszweck + ", Soll " + row.Soll + ", Haben " + row.Haben);
        }

        private static void BankStatementView()
        {
            Console.WriteLine("== Bank statement view (BankAvenueHelper.BankDataSet)");
            // All database work sits in one try, so without a reachable ODBC data source the
            // example prints the exception message instead of stopping.
            try
            {
                using (var con = new OdbcConnection(ConfigurationManager.AppSettings["ODBC_CONNECTION"]))
                using (var cmd = new OdbcCommand("INSERT INTO BANKAVENUE_AUSZUEGE (IBAN, BLZ, KONTONR, AUSZUGNR, DATUM, ANFANGSSALDO, ENDSALDO) VALUES (?, ?, ?, ?, ?, ?, ?)", con))
                {
                    // ODBC binds ? placeholders by position, so the array order must follow the
                    // column list. The names p0 to p6 come from the running parameter count and
                    // carry no meaning.
                    foreach (object value in new object[] { "DE02120300000000202051", "12030000", "202051", 5, new DateTime(2024, 3, 31), 1000.50m, 990.15m })
                        cmd.Parameters.AddWithValue("p" + cmd.Parameters.Count, value);
                    con.Open();
                    cmd.ExecuteNonQuery();
                }
                foreach (DataRow row in new BankAvenueHelper().BankDataSet.vAuszuege.Rows)
                    Console.WriteLine("vAuszuege: " + string.Join("; ", row.ItemArray));
            }
            catch (Exception ex)
            {
                Console.WriteLine("no database (start it with: . db/start.sh): " + ex.Message);
            }
        }
    }
}
