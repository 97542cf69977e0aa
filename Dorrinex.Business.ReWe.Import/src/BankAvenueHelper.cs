/*
 * Loads the bank statement view into a typed dataset the first time BankDataSet is read, and keeps
 * it. Later reads return the same filled dataset without querying again.
 */
using System.Diagnostics;

namespace Dorrinex.Business.ReWe.Import
{
    public class BankAvenueHelper
    {
        private BankAvenueAuszuegeDS _bankDataSet;
        private BankAvenueAuszuegeDSTableAdapters.vAuszuegeTableAdapter _bankDataAdapter;
        private void InitData()
        {
        }

        /// <summary>
        /// Default-Konstruktor
        /// </summary>
        public BankAvenueHelper()
        {
            InitData();
        }

        /// <summary>
        /// bankData
        /// </summary>
        /// <returns>DataSet</returns>
        public BankAvenueAuszuegeDS BankDataSet
        {
            get
            {
                // The dataset and its adapter are created and filled together on first access
                // only, so data added to the source later is not seen by this instance.
                if (_bankDataSet == null)
                {
                    _bankDataSet = new BankAvenueAuszuegeDS();
                    _bankDataAdapter = new BankAvenueAuszuegeDSTableAdapters.vAuszuegeTableAdapter();
                    Static.Trace.TraceInformation("Bank Datenadapter fuellen. Adaptername = _bankDataSet.vAuszuege");
                    Static.Trace.TraceEvent(TraceEventType.Start, 0, "_bankDataAdapter.Fill(_bankDataSet.Avuszuege)");
                    // Fill loads every row the adapter's query returns; a failure here is not
                    // caught and passes to the caller, leaving a dataset that is set but empty.
                    _bankDataAdapter.Fill(_bankDataSet.vAuszuege);
                    Static.Trace.TraceEvent(TraceEventType.Stop, 0, "_bankDataAdapter.Fill(_bankDataSet.vAuszuege)");
                }
                return _bankDataSet;
            }
        }
    }
}
