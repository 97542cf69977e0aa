// Stand-in for the banking tools of the Common.Business accounting library: the import log writer, the column
// layout of the data-centre (RZ) turnover export, and the protobuf contract and serializer of the bank statements
// (Bankkontoumsaetze), with protobuf-net.
using System;
using System.Collections.Generic;
using System.IO;
using ProtoBuf;

namespace Common.Business.Rechnungswesen.AOCBankingTools
{
    /// <summary>
    /// Appends messages to the log file; errors are also kept for GetErrors.
    /// </summary>
    public class AOCBankingProcessorLogWriter
    {
        public enum LogLevel { ERRORS, ERRORSWARNINGSINFORMATIONS }

        private readonly string _logFile;
        private readonly LogLevel _level;
        private readonly List<string> _errors = new List<string>();

        public AOCBankingProcessorLogWriter(string logFile, LogLevel level)
        {
            _logFile = logFile;
            _level = level;
        }

        public void TraceInfo(string message)
        {
            if (_level == LogLevel.ERRORSWARNINGSINFORMATIONS)
                Write("INFO", message);
        }

        public void TraceWarning(string message)
        {
            if (_level == LogLevel.ERRORSWARNINGSINFORMATIONS)
                Write("WARNUNG", message);
        }

        public void TraceError(string message)
        {
            _errors.Add(message);
            Write("FEHLER", message);
        }

        public void TraceError(Exception ex, string message)
        {
            _errors.Add(message);
            Write("FEHLER", message + Environment.NewLine + ex);
        }

        public List<string> GetErrors()
        {
            return _errors;
        }

        public string GetLogFileName()
        {
            return _logFile;
        }

        private void Write(string level, string message)
        {
            string folder = Path.GetDirectoryName(_logFile);
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            File.AppendAllText(_logFile, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + level + " " + message + Environment.NewLine);
        }
    }

    /// <summary>
    /// Column layout of the RZ turnover export: one column per field name, in this order.
    /// </summary>
    public class AOCBankingUmsatzFieldConfiguration
    {
        private static readonly string[] Fields =
        {
            "IBAN", "Bankkonto", "Bankleitzahl", "Buchungsdatum", "Wertstellung", "Absender1", "Betrag", "Waehrungskuerzel",
            "Vwz1", "Umsatzreferenz", "Abrufreferenz", "GVTextSL", "GVTextSLText", "Schecknummer", "SaldoFeld"
        };

        private readonly bool _tracing;

        public AOCBankingUmsatzFieldConfiguration(bool tracing)
        {
            _tracing = tracing;
        }

        public int MaxField { get { return Fields.Length; } }

        public bool isTracingEnabled()
        {
            return _tracing;
        }

        public int GetFieldPosition(string name)
        {
            return Array.IndexOf(Fields, name);
        }
    }

    public static class BankingUmsatzSerializer
    {
        public static void Serialize(Bankkontoumsaetze umsaetze, string filePath)
        {
            using (FileStream stream = File.Create(filePath))
                Serializer.Serialize(stream, umsaetze);
        }
    }

    /// <summary>
    /// The turnovers of one bank statement (protobuf and XML).
    /// </summary>
    [ProtoContract]
    public class Bankkontoumsaetze
    {
        [ProtoMember(1)] public BankkontoAbruf bankkontoAbruf;
        [ProtoMember(2)] public Bankkonto bankkonto;
        [ProtoMember(3)] public List<BankkontoUmsatz> bankkontoUmsaetze = new List<BankkontoUmsatz>();

        [ProtoContract]
        public class BankkontoAbruf
        {
            [ProtoMember(1)] public string herkunft;
            [ProtoMember(2)] public string organizationId;
            [ProtoMember(3)] public string referenzId;
            [ProtoMember(4)] public double anfangssaldo;
            [ProtoMember(5)] public string datumVonUtc;
            [ProtoMember(6)] public bool hasAnfangssaldo;
            [ProtoMember(7)] public int lfdAbrufNr;
            [ProtoMember(8)] public double endsaldo;
            [ProtoMember(9)] public bool hasEndsaldo;
            [ProtoMember(10)] public string datumBisUtc;
        }

        [ProtoContract]
        public class BankkontoUmsatz
        {
            [ProtoMember(1)] public double betrag;
            [ProtoMember(2)] public string datumBuchungUtc;
            [ProtoMember(3)] public string datumWerterstellungUtc;
            [ProtoMember(4)] public string name;
            [ProtoMember(5)] public int orderNr;
            [ProtoMember(6)] public string verwendungszweck;
            [ProtoMember(7)] public string waehrungskuerzel;
            [ProtoMember(8)] public double saldo;
            [ProtoMember(9)] public bool hasSaldo;
            [ProtoMember(10)] public string referenzId;
            [ProtoMember(11)] public string GeschaeftsvorfallcodeSchluessel;
            [ProtoMember(12)] public string GeschaeftsvorfallcodeText;
        }
    }

    [ProtoContract]
    public class Bankkonto
    {
        [ProtoMember(1)] public string bic;
        [ProtoMember(2)] public string iban;
        [ProtoMember(3)] public string konto;
        [ProtoMember(4)] public string blz;
        [ProtoMember(5)] public bool test;
    }
}
