// Stand-in for the host program's Kontierung container (Dorrinex.CLI.ReWe.Import.KontierungCli in
// Dorrinex.CLI.Rewe), which KontierungFactory creates by type name: reads the bank statements (.proto files of
// Bankkontoumsaetze, as the RZ converter writes them) from the statement ZIP and gives one row per turnover.
// The measure's configuration file and the ledger account are not read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using Common.Business.Rechnungswesen.AOCBankingTools;
using Dorrinex.Business.ReWe;
using Dorrinex.InteropContainer.ReWe;
using ProtoBuf;

namespace Dorrinex.CLI.ReWe.Import
{
    public class KontierungCli : IKontierungsContainer
    {
        public bool ReadyForDruck { get; private set; }

        public List<KontierungDaten> KontierungDataList { get; private set; }

        public void FillDataListFromFile(string MdNr, string File, string ConfigFile, string FibuKontoNr)
        {
            ReadyForDruck = false;
            KontierungDataList = new List<KontierungDaten>();
            using (ZipArchive zip = ZipFile.OpenRead(File))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    if (!entry.Name.EndsWith(".proto", StringComparison.OrdinalIgnoreCase))
                        continue;
                    Bankkontoumsaetze auszug;
                    using (Stream stream = entry.Open())
                        auszug = Serializer.Deserialize<Bankkontoumsaetze>(stream);
                    foreach (Bankkontoumsaetze.BankkontoUmsatz umsatz in auszug.bankkontoUmsaetze)
                    {
                        decimal betrag = (decimal)umsatz.betrag;
                        KontierungDataList.Add(new KontierungDaten
                        {
                            Typ = "Umsatz",
                            MandantNr = MdNr,
                            BuDatum = DateTime.ParseExact(umsatz.datumBuchungUtc, "yyyy-MM-ddTHH:mm:ssZ[UTC]", CultureInfo.InvariantCulture),
                            Auszugsnummer = auszug.bankkontoAbruf.lfdAbrufNr.ToString(),
                            Verwendungszweck = umsatz.verwendungszweck,
                            Soll = betrag < 0 ? -betrag : 0,
                            Haben = betrag > 0 ? betrag : 0
                        });
                    }
                }
            }
            ReadyForDruck = true;
        }
    }
}
