using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Data.Odbc;

namespace Dorrinex.Business.ReWe.Import
{
    /// <summary>
    /// Typed data set of the bank statements (view vAuszuege); the columns are those of the view.
    /// </summary>
    public class BankAvenueAuszuegeDS : DataSet
    {
        /// <summary>
        /// Default-Konstruktor
        /// </summary>
        public BankAvenueAuszuegeDS()
        {
            DataSetName = "BankAvenueAuszuegeDS";
            vAuszuege = new vAuszuegeDataTable();
            Tables.Add(vAuszuege);
        }

        /// <summary>
        /// vAuszuege
        /// </summary>
        public vAuszuegeDataTable vAuszuege { get; private set; }

        /// <summary>
        /// Table of the view vAuszuege.
        /// </summary>
        public class vAuszuegeDataTable : DataTable
        {
            /// <summary>
            /// Default-Konstruktor
            /// </summary>
            public vAuszuegeDataTable() : base("vAuszuege")
            {
            }
        }
    }

    namespace BankAvenueAuszuegeDSTableAdapters
    {
        /// <summary>
        /// Reads the view vAuszuege over the connection ODBC_CONNECTION of the settings.
        /// </summary>
        public class vAuszuegeTableAdapter : Component
        {
            /// <summary>
            /// Replaces the rows of the table with those of the view; returns their count.
            /// </summary>
            public int Fill(BankAvenueAuszuegeDS.vAuszuegeDataTable dataTable)
            {
                using (var adapter = new OdbcDataAdapter("SELECT * FROM vAuszuege", ConfigurationManager.AppSettings["ODBC_CONNECTION"]))
                {
                    dataTable.Clear();
                    return adapter.Fill(dataTable);
                }
            }
        }
    }
}
