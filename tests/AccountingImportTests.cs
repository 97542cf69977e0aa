/*
 * Exercises the accounting import code on temporary folders. PayPal fetch files are serialized
 * with protobuf into an input folder, merged into monthly import text files and moved to a backup
 * folder. RZ CSV exports are converted into one statement file per month, and statement zips plus
 * option strings feed the bank info and statement rows of the booking object. A database view is
 * also read through the helper's data set. NewFolder gives most tests their own folder, which
 * Dispose deletes. The tests that change the thread culture or the factory's static type setting
 * restore them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Common.Business.Rechnungswesen.AOCBankingTools;
using Dorrinex.Business.ReWe;
using Dorrinex.Business.ReWe.Base;
using Dorrinex.Business.ReWe.Import;
using Dorrinex.InteropContainer.ReWe;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The accounting import library: PayPal merge, RZ conversion, statement data, statement view.
    /// </summary>
    public class AccountingImportTests : IDisposable
    {
        /// <summary>
        /// Account used for every fetch; the import file name is derived from its hash and it also
        /// fills the first column of every expected line.
        /// </summary>
        private const string Konto = "haendler@example.de";
        /// <summary>
        /// Every folder handed out by NewFolder, so Dispose can remove them all after the test.
        /// </summary>
        private readonly List<string> _folders = new List<string>();

        public void Dispose()
        {
            // Recursive delete, because the merge creates subfolders and files inside each root.
            _folders.ForEach(f => Directory.Delete(f, true));
        }

        private string NewFolder()
        {
            // A GUID in "N" form keeps each test's folder apart; the trailing backslash is needed
            // because callers append subfolder and file names to the root directly.
            string folder = Path.Combine(Path.GetTempPath(), "acc-" + Guid.NewGuid().ToString("N")) + @"\";
            Directory.CreateDirectory(folder);
            _folders.Add(folder);
            return folder;
        }

        /// <summary>
        /// Writes one fetch as a protobuf file into root\Orgabrufe PayPal\. The from and to values
        /// are UTC strings with an "[UTC]" suffix, or empty for a fetch without dates. Amounts go
        /// through double.Parse with the current culture, so "0,35" means 0.35 only where a comma
        /// is the decimal separator.
        /// </summary>
        private static void WriteFetch(string root, string file, int number, string from, string to, double start, double end,
                                       params string[] turnovers)
        {
            // The fetch reference "A" + number and each turnover's "Zweck " + name and "R" + name
            // reappear as columns in the expected import lines.
            var fetch = new PayPalTurnovers
            {
                bankaccount = new BankAccount { iban = Konto },
                fetch = new Fetch { fetchNumber = number, referenceId = "A" + number, fromDateUtc = from, toDateUtc = to, startBalance = start, endBalance = end }
            };
            // turnover: "yyyy-MM-dd;name;net;fee"
            foreach (string[] t in turnovers.Select(t => t.Split(';')))
                fetch.turnover.Add(new PayPalTurnover
                {
                    bookingDateUtc = t[0] + "T10:00:00Z[UTC]", name = t[1], amountNet = double.Parse(t[2]), amountFee = double.Parse(t[3]),
                    currency = "EUR", purpose = "Zweck " + t[1], referenceId = "R" + t[1]
                });
            // The input folder is created on demand, so the first fetch of a test can be written
            // into a fresh root.
            Directory.CreateDirectory(root + @"Orgabrufe PayPal\");
            using (FileStream stream = File.Create(root + @"Orgabrufe PayPal\" + file))
                ProtoBuf.Serializer.Serialize(stream, fetch);
        }

        private static bool Merge(string root, out string errors)
        {
            errors = null;
            // Convert reports success as its result and fills errors; a successful run with
            // nothing to report leaves an empty string, not null.
            return new AOCPayPalTurnoversProcessor(root, root + "paypal.log", "0").Convert(ref errors);
        }

        private static void InCulture(string name, Action action)
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // The culture belongs to the thread and outlives the action, so the finally block puts
            // the old one back even when an assertion throws.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(name);
            try { action(); }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }

        private static string[] ImportFile(string root, string monat)
        {
            // A second processor is built only for its hash of the account; the name is hash + "_"
            // + month in MMyyyy form, for example "_032024".
            string file = root + @"Import\" + new AOCPayPalTurnoversProcessor(root, root + "x.log", "0").GetSHA1String(Konto) + "_" + monat + ".txt";
            // Lines are read as Windows-1252, so names with umlauts compare equal to the expected
            // strings.
            return File.ReadAllLines(file, Encoding.GetEncoding(1252));
        }

        [Fact]
        public void PayPalMergeWritesTwoFetchesIntoOneMonthlyFileWithBalances()
        {
            string root = NewFolder();
            // Fetch 2 is written first, yet the expected file lists fetch 1 first, so the merge
            // does not follow the order in which the files were created.
            WriteFetch(root, "b.bin", 2, "2024-03-16T00:00:00Z[UTC]", "2024-03-31T00:00:00Z[UTC]", 89.65, 108.77, "2024-03-20;Kunde Müller;20;-0,88");
            WriteFetch(root, "a.bin", 1, "2024-03-01T00:00:00Z[UTC]", "2024-03-15T00:00:00Z[UTC]", 100, 89.65, "2024-03-14;Lieferant;-10;0,35");

            string errors;
            Assert.True(Merge(root, out errors));
            Assert.Equal("", errors);
            // Worked example: net -10 with fee 0,35 gives a main line of -10,35 (net minus fee)
            // and a fee line of 0,35 with purpose Paypalgebuehr. Net 20 with fee -0,88 gives 20,88
            // and -0,88. Balance lines carry the fetch date in both date columns and the balance
            // in the last one. Column 4 holds the fetch number and column 10 the fetch reference.
            Assert.Equal(new[]
            {
                Konto + ";01.03.2024;01.03.2024;1;;;;ANFANGSSALDO;;A1;;;;100",
                Konto + ";14.03.2024;;1;Lieferant;-10,35;EUR;Zweck Lieferant;RLieferant;A1;;;;",
                Konto + ";14.03.2024;;1;Lieferant;0,35;EUR;Paypalgebuehr;RLieferant;A1;;;;",
                Konto + ";15.03.2024;15.03.2024;1;;;;ENDSALDO;;A1;;;;89,65",
                Konto + ";16.03.2024;16.03.2024;2;;;;ANFANGSSALDO;;A2;;;;89,65",
                Konto + ";20.03.2024;;2;Kunde Müller;20,88;EUR;Zweck Kunde Müller;RKunde Müller;A2;;;;",
                Konto + ";20.03.2024;;2;Kunde Müller;-0,88;EUR;Paypalgebuehr;RKunde Müller;A2;;;;",
                Konto + ";31.03.2024;31.03.2024;2;;;;ENDSALDO;;A2;;;;108,77"
            }, ImportFile(root, "032024"));
            // Merged fetch files leave the input folder.
            Assert.Empty(Directory.GetFiles(root + "Orgabrufe PayPal"));
            // Merged fetch files are kept under their own names in the Sicherung folder.
            Assert.Equal(new[] { "a.bin", "b.bin" }, Directory.GetFiles(root + "Sicherung").Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void PayPalMergeKeepsWrittenTurnoversOnceAndFilesFetchesByMonth()
        {
            string root = NewFolder();
            string errors;
            WriteFetch(root, "a.bin", 1, "2024-03-01T00:00:00Z[UTC]", "2024-03-15T00:00:00Z[UTC]", 100, 89.65, "2024-03-14;Lieferant;-10;0,35");
            Assert.True(Merge(root, out errors));
            // After the first merge the March file holds the four lines of fetch 1: start balance,
            // turnover, fee and end balance.
            string[] first = ImportFile(root, "032024");

            // Nothing new: nothing is merged, the file stays as it is.
            Assert.True(Merge(root, out errors));
            // A merge with an empty input folder still succeeds and rewrites nothing.
            Assert.Equal(first, ImportFile(root, "032024"));

            // A later fetch of March is added after the written one, whose lines (with its fee line) stay once;
            // a fetch without dates keeps its columns; a fetch starting in April gets its own file; a file
            // that is no fetch is left where it is; the written amounts read back the same under an English culture.
            WriteFetch(root, "b.bin", 2, "", "", 89.65, 108.77, "2024-03-20;Kunde;20;-0,88");
            // Fetch 3 starts in April, so its lines go to the file for "042024".
            WriteFetch(root, "c.bin", 3, "2024-04-01T00:00:00Z[UTC]", "2024-04-30T00:00:00Z[UTC]", 108.77, 98.77, "2024-04-02;April;-10;0");
            // Two bytes that are not a valid fetch; the merge must skip the file and leave it in
            // the input folder.
            File.WriteAllBytes(root + @"Orgabrufe PayPal\kaputt.bin", new byte[] { 0x0F, 0x01 });
            // The merge runs under en-US while the expected lines still use German decimal commas,
            // so the output format does not follow the thread culture.
            InCulture("en-US", () => Assert.True(Merge(root, out errors)));
            string[] march = ImportFile(root, "032024");
            // The eight March lines are the four written ones, unchanged, followed by start
            // balance, turnover, fee and end balance of fetch 2.
            Assert.Equal(first, march.Take(4));
            Assert.Equal(8, march.Length);
            // The dateless fetch leaves both date columns of its balance lines empty but keeps
            // number, reference and balance.
            Assert.Equal(Konto + ";;;2;;;;ANFANGSSALDO;;A2;;;;89,65", march[4]);
            Assert.Equal(Konto + ";;;2;;;;ENDSALDO;;A2;;;;108,77", march[7]);
            // April has three lines: start balance, one turnover and end balance; a fee of 0
            // produces no fee line.
            Assert.Equal(3, ImportFile(root, "042024").Length);
            // Only the unreadable file remains in the input folder; fetches 2 and 3 were moved
            // out.
            Assert.Equal(new[] { "kaputt.bin" }, Directory.GetFiles(root + "Orgabrufe PayPal").Select(Path.GetFileName));

            // The dateless fetch is read back from its empty columns on the next merge.
            WriteFetch(root, "d.bin", 4, "2024-03-25T00:00:00Z[UTC]", "2024-03-31T00:00:00Z[UTC]", 108.77, 108.77, "2024-03-26;Null;0;0");
            // Merging a further March fetch makes the merge read the existing lines back,
            // including those with empty date columns.
            Assert.True(Merge(root, out errors));
            // The eight earlier lines come back unchanged in front of fetch 4's lines.
            Assert.Equal(march, ImportFile(root, "032024").Take(8));

            // An original whose older backup of the same name cannot be overwritten stays; a file whose first fetch is number 0 is read back.
            WriteFetch(root, "a.bin", 0, "", "", 0, 0, "2024-05-02;Mai;-10;0");
            // Holding the backup a.bin open without sharing makes it impossible to overwrite; the
            // merge still returns true.
            using (File.Open(root + @"Sicherung\a.bin", FileMode.Open, FileAccess.Read, FileShare.None))
                Assert.True(Merge(root, out errors));
            // The failed move is reported in errors rather than by the result.
            Assert.Contains("konnte nicht nach", errors);
            // A fetch whose backup could not be written stays in the input folder, so a later
            // merge sees it again.
            Assert.True(File.Exists(root + @"Orgabrufe PayPal\a.bin"));
            // With the lock released, a further merge succeeds with the retained fetch numbered 0
            // in the input folder.
            Assert.True(Merge(root, out errors));
        }

        private static string[] RzLines(params string[] lines)
        {
            // Prefixes each line with the same three account columns, so a 12-column line given
            // here becomes the 15 columns the converter expects, and "zu kurz" becomes 4.
            return lines.Select(l => "DE02120300000000202051;202051;12030000;" + l).ToArray();
        }

        private static Bankkontoumsaetze ReadStatement(string file)
        {
            using (FileStream stream = File.OpenRead(file))
                return ProtoBuf.Serializer.Deserialize<Bankkontoumsaetze>(stream);
        }

        [Fact]
        public void RzConversionWritesOneStatementPerNumberAndMonth()
        {
            string folder = NewFolder();
            Directory.CreateDirectory(folder + "out");
            // An opening balance line and one March turnover, one April turnover and one line that
            // is too short, written as Windows-1252.
            File.WriteAllLines(folder + "rz.csv", RzLines(
                "01.03.2024;;;0;EUR;ANFANGSSALDO;;AB1;;;5;1.000,50",
                "14.03.2024;15.03.2024;Müller GmbH;-10,35;EUR;Rechnung 4711;U1;AB1;005;Lastschrift;5;990,15",
                "02.04.2024;02.04.2024;Kunde;20,00;EUR;Gutschrift;U2;AB1;051;Gutschrift;5;1010,15",
                "zu kurz"), Encoding.GetEncoding(1252));

            // The German amounts are read as such under an English culture too.
            InCulture("en-US", () => new AOCRZUmsatzConverter(folder + "rz.csv", folder + "out", folder + "rz.log").Convert());

            // One .proto and one .xml per account, month and statement number 5. Ordinal sorting
            // puts "032024" before "042024" and ".proto" before ".xml".
            Assert.Equal(new[] { "DE02120300000000202051_032024_5.proto", "DE02120300000000202051_032024_5.xml",
                                 "DE02120300000000202051_042024_5.proto", "DE02120300000000202051_042024_5.xml" },
                         Directory.GetFiles(folder + "out").Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Bankkontoumsaetze march = ReadStatement(folder + @"out\DE02120300000000202051_032024_5.proto");
            // "1.000,50" reads as 1000.5, with the dot as thousands separator. The end balance
            // 990,15 is taken from the March turnover line.
            Assert.Equal(1000.5, march.bankkontoAbruf.anfangssaldo);
            Assert.Equal(990.15, march.bankkontoAbruf.endsaldo);
            // Single: the ANFANGSSALDO line supplies the start balance but does not count as a
            // turnover.
            var umsatz = march.bankkontoUmsaetze.Single();
            // The second date column (15.03) becomes the value date in "T00:00:00Z[UTC]" form, and
            // the code "005" keeps its leading zeros as a string.
            Assert.Equal(new object[] { -10.35, "Müller GmbH", "2024-03-15T00:00:00Z[UTC]", "005", 0 },
                         new object[] { umsatz.betrag, umsatz.name, umsatz.datumWerterstellungUtc, umsatz.GeschaeftsvorfallcodeSchluessel, umsatz.orderNr });
            // The April turnover lands in its own statement with amount 20.
            Assert.Equal(20.0, ReadStatement(folder + @"out\DE02120300000000202051_042024_5.proto").bankkontoUmsaetze.Single().betrag);
            Assert.Contains("Gutschrift", File.ReadAllText(folder + @"out\DE02120300000000202051_042024_5.xml"));
            // The short line is logged with its column count and then skipped.
            Assert.Contains("Zeile wird ignoriert, es wurden 4 Spalten gefunden, erwartet werden 15 Spalten.", File.ReadAllText(folder + "rz.log"));
        }

        private static string StatementZip(string folder, string name)
        {
            // Statement number 5 with two turnovers, -10.35 and 20.
            var auszug = new Bankkontoumsaetze
            {
                bankkontoAbruf = new Bankkontoumsaetze.BankkontoAbruf { lfdAbrufNr = 5 },
                bankkonto = new Bankkonto { iban = "DE02120300000000202051" }
            };
            auszug.bankkontoUmsaetze.Add(new Bankkontoumsaetze.BankkontoUmsatz { betrag = -10.35, datumBuchungUtc = "2024-03-14T00:00:00Z[UTC]", verwendungszweck = "Rechnung" });
            auszug.bankkontoUmsaetze.Add(new Bankkontoumsaetze.BankkontoUmsatz { betrag = 20, datumBuchungUtc = "2024-03-20T00:00:00Z[UTC]", verwendungszweck = "Gutschrift" });
            Directory.CreateDirectory(folder + "auszug");
            // The entry inside the zip is named by month (MMyyyy) and statement number.
            BankingUmsatzSerializer.Serialize(auszug, folder + @"auszug\a_032024_5.proto");
            // The zip's own name, such as bankcode_account_MMyyyy.zip, is chosen by the caller.
            ZipFile.CreateFromDirectory(folder + "auszug", folder + name);
            return folder + name;
        }

        [Fact]
        public void StatementDataForTheImportViewComesFromTheStatementFile()
        {
            string zip = StatementZip(NewFolder(), "12030000_202051_032024.zip");
            var bo = new KontierungsBO();
            // Both option strings are '?'-separated key=value pairs. The first holds client
            // number, file, calling view and booking period; the second holds the bank account and
            // the statement number.
            bo.SetOptions("MdNr=12?File=" + zip + "?Ursprung=ImportView?BuDatMin=01.03.2024?BuDatMax=31.03.2024",
                          "BLZ=12030000?KontoNr=202051?IBAN=DE02120300000000202051?FibuKontoNr=1200?AuszugNr=5");

            // Month 3 and year 2024 are expected along with the period taken from BuDatMin and
            // BuDatMax.
            BankInfo info = bo.GetBankInfo().Single();
            Assert.Equal(new object[] { "12030000", "202051", "DE02120300000000202051", "1200", 3, 2024, new DateTime(2024, 3, 1), new DateTime(2024, 3, 31) },
                         new object[] { info.BLZ, info.KontoNr, info.IBAN, info.FibuKontoNr, info.Monat, info.Jahr, info.BuDatMin, info.BuDatMax });
            // Amounts are concatenated with the current culture, so the expected "10,35" assumes a
            // comma-decimal culture.
            var rows = bo.GetAuszugDataSet().AuszugTable.Rows.Cast<KontoAuszugDS.AuszugTableRow>()
                         .Select(r => r.MandantenNr + " " + r.Datum.ToString("dd.MM.yyyy") + " " + r.Auszugsnummer + " " + r.Verwendungszweck + " " + r.Soll + " " + r.Haben);
            // The negative amount -10.35 appears as Soll 10,35 with Haben 0, and the positive 20
            // as Haben. 12 comes from MdNr and 5 from the statement.
            Assert.Equal(new[] { "12 14.03.2024 5 Rechnung 10,35 0", "12 20.03.2024 5 Gutschrift 0 20" }, rows);
        }

        [Fact]
        public void OptionsAndStatementFilesDecideTheBankInfo()
        {
            // Booking month in both forms; a ledger account entry without bank data; an unknown view gives nothing.
            var bo = new KontierungsBO();
            // A booking date in dd/MM/yyyy form gives month 4 and year 2023. Without BLZ in the
            // options the property is an empty string.
            bo.SetOptions("BuDatum=15/04/2023?Ursprung=Liste", "FibuKontoNr=1800?AuszugNr=1");
            Assert.Equal(new object[] { 4, 2023, "1800", "" }, new object[] { bo.Monat, bo.Jahr, bo.FibuKontoNr, bo.BLZ });
            // The view "Liste" yields no bank info, even with a ledger account set.
            Assert.Empty(bo.GetBankInfo());
            // The short MM/yyyy form is accepted as well.
            bo.SetOptions("BuDatum=03/2024", "");
            Assert.Equal(new[] { 3, 2024 }, new[] { bo.Monat, bo.Jahr });

            // BuchenView: the statement files of the account in <SRZIMPORT>backuprz\, leading zeros ignored.
            string konto = new Random().Next(100000, 999999).ToString();
            // The folder lies under the application base directory and is not created by
            // NewFolder, so its files are deleted in the finally block.
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"work\srzimport\backuprz\");
            Directory.CreateDirectory(folder);
            // The first name carries leading zeros on bank code and account and a month without a
            // zero. The second has an extra "_2" suffix. The third belongs to another account (an
            // extra leading "1") and must not be found.
            var files = new[] { "0012030000_00" + konto + "_32024.zip", "12030000_" + konto + "_122023_2.zip", "12030000_1" + konto + "_032024.zip" };
            foreach (string file in files)
                File.WriteAllText(folder + file, "");
            try
            {
                bo = new KontierungsBO();
                bo.SetOptions("Ursprung=BuchenView", "BLZ=12030000?KontoNr=" + konto + "?AuszugNr=1");
                var infos = bo.GetBankInfo().OrderBy(i => i.Jahr).ToList();
                // Ordered by year: 12/2023 from the second name, then 3/2024 from the first.
                Assert.Equal(new[] { "12/2023 " + files[1], "3/2024 " + files[0] }, infos.Select(i => i.Monat + "/" + i.Jahr + " " + Path.GetFileName(i.FileName)));
                // FileName is the full path of an existing file, and the source is marked as
                // Auszug.
                Assert.All(infos, i => Assert.True(File.Exists(i.FileName) && i.Herkunft == ImportHerkunft.Auszug));
            }
            finally
            {
                foreach (string file in files)
                    File.Delete(folder + file);
            }
        }

        [Fact]
        public void StatementDataStaysEmptyWithoutContainerOrFile()
        {
            string zip = StatementZip(NewFolder(), "12030000_202051_032024.zip");
            var bo = new KontierungsBO();
            // A file name that does not exist leaves the statement table empty.
            bo.SetOptions("MdNr=12?File=" + zip + ".fehlt?Ursprung=ImportView", "");
            Assert.Empty(bo.GetAuszugDataSet().AuszugTable.Rows);

            IKontierungsContainer container;
            // The factory setting is static; an unknown type name makes GetKontierung return -1
            // and no container.
            KontierungFactory.SetTypeToCreate("Dorrinex.CLI.Fehlt", "Dorrinex.CLI.ReWe.Import.KontierungCli");
            try
            {
                Assert.Equal(-1, KontierungFactory.GetKontierung(out container));
                Assert.Null(container);
                bo = new KontierungsBO();
                // Without ImportView and without a container, no rows are read even though the zip
                // exists.
                bo.SetOptions("MdNr=12?File=" + zip, "");
                Assert.Empty(bo.GetAuszugDataSet().AuszugTable.Rows);
            }
            finally
            {
                // Restores the type name so later tests get a working container again; the
                // following assertion expects 0 from GetKontierung.
                KontierungFactory.SetTypeToCreate("Dorrinex.CLI.Rewe", "Dorrinex.CLI.ReWe.Import.KontierungCli");
            }
            Assert.Equal(0, KontierungFactory.GetKontierung(out container));
        }

        [Fact]
        public void BankDataSetReadsTheStatementView()
        {
            string iban = "DE" + Guid.NewGuid().ToString("N").Substring(0, 20);
            // A random IBAN picks out this test's row among the others in the table; the balances
            // are passed as decimals.
            TestHost.Sql("INSERT INTO BANKAVENUE_AUSZUEGE (IBAN, BLZ, KONTONR, AUSZUGNR, DATUM, ANFANGSSALDO, ENDSALDO) VALUES (?, ?, ?, ?, ?, ?, ?)",
                         iban, "12030000", "202051", 7, new DateTime(2024, 3, 31), 1000.50m, 990.15m);
            var helper = new BankAvenueHelper();
            // DataTable.Select takes a filter expression, so the IBAN is quoted inside it.
            var row = helper.BankDataSet.vAuszuege.Select("IBAN = '" + iban + "'").Single();
            Assert.Equal(new object[] { 7, new DateTime(2024, 3, 31), 990.15m }, new[] { row["AUSZUGNR"], row["DATUM"], row["ENDSALDO"] });
            // BankDataSet hands back the same instance on repeated reads.
            Assert.Same(helper.BankDataSet, helper.BankDataSet);
        }
    }
}
