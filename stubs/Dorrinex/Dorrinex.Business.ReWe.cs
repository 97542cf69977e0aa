// Stand-in for the Dorrinex accounting (ReWe) business base library: the interface of the Kontierung container
// that KontierungFactory creates by type name (the host program's Dorrinex.CLI.ReWe.Import.KontierungCli), and
// the protobuf contracts and serializer of the PayPal fetches (PayPalTurnovers), with protobuf-net.
using System.Collections.Generic;
using System.IO;
using Dorrinex.InteropContainer.ReWe;
using ProtoBuf;

namespace Dorrinex.Business.ReWe
{
    /// <summary>
    /// Reads a statement file and holds its Kontierung rows for printing.
    /// </summary>
    public interface IKontierungsContainer
    {
        void FillDataListFromFile(string MdNr, string File, string ConfigFile, string FibuKontoNr);

        bool ReadyForDruck { get; }

        List<KontierungDaten> KontierungDataList { get; }
    }
}

namespace Dorrinex.Business.ReWe.Base
{
    public static class PayPalTurnoverSerializer
    {
        /// <summary>
        /// Reads one PayPal fetch; invalid data throws a ProtoException.
        /// </summary>
        public static bool Deserialize(string filePath, ref PayPalTurnovers payPalTurnovers)
        {
            using (FileStream stream = File.OpenRead(filePath))
                payPalTurnovers = Serializer.Deserialize<PayPalTurnovers>(stream);
            return true;
        }
    }

    /// <summary>
    /// One PayPal fetch (Abruf) of one account.
    /// </summary>
    [ProtoContract]
    public class PayPalTurnovers
    {
        [ProtoMember(1)] public BankAccount bankaccount;
        [ProtoMember(2)] public Fetch fetch;
        [ProtoMember(3)] public List<PayPalTurnover> turnover = new List<PayPalTurnover>();
    }

    [ProtoContract]
    public class BankAccount
    {
        [ProtoMember(1)] public string bankCode = "";
        [ProtoMember(2)] public string bic = "";
        [ProtoMember(3)] public int bankingServiceProvider;
        [ProtoMember(4)] public string iban = "";
        [ProtoMember(5)] public string accountNumber = "";
    }

    [ProtoContract]
    public class Fetch
    {
        [ProtoMember(1)] public int fetchNumber;
        [ProtoMember(2)] public string source = "";
        [ProtoMember(3)] public string organizationId = "";
        [ProtoMember(4)] public string referenceId = "";
        [ProtoMember(5)] public double startBalance;
        [ProtoMember(6)] public bool hasStartBalance;
        [ProtoMember(7)] public string fromDateUtc = "";
        [ProtoMember(8)] public double endBalance;
        [ProtoMember(9)] public bool hasEndBalance;
        [ProtoMember(10)] public string toDateUtc = "";
    }

    [ProtoContract]
    public class PayPalTurnover
    {
        [ProtoMember(1)] public double amount;
        [ProtoMember(2)] public double amountNet;
        [ProtoMember(3)] public double amountFee;
        [ProtoMember(4)] public string bookingDateUtc = "";
        [ProtoMember(5)] public string valueDateUtc = "";
        [ProtoMember(6)] public string name = "";
        [ProtoMember(7)] public int orderNumber;
        [ProtoMember(8)] public string referenceId = "";
        [ProtoMember(9)] public string currency = "";
        [ProtoMember(10)] public string purpose = "";
        [ProtoMember(11)] public double balance;
        [ProtoMember(12)] public bool hasBalance;
        [ProtoMember(13)] public string transactionCode = "";
        [ProtoMember(14)] public string transactionCodeText = "";
        [ProtoMember(15)] public string otherPartyAccount = "";
    }
}
