using UAManagement.Fibu;
using UAManagement.Helpers;
using UAManagement.Wawi;
using Uniarchiv;
using Uniarchiv.Common;

namespace UAWebCommon.Models
{
    /// <summary>
    /// The capture index of a document for the web client: index values, accounting main index and split lines,
    /// goods receipts, ZUGFeRD, the WF history and the WF field values. A null section means "not sent" when saving.
    /// </summary>
    public class CapIndexInfoObjects
    {
        public StringKeyValuePaarInfo[] DocIndexInfos { get; set; }
        public StringKeyValuePaarInfo[] ExtDocIndexInfos { get; set; }
        public SysBuMainInfoBase BuMainInfoBase { get; set; }
        public SplitInfo[] SplitInfos { get; set; }
        public WareneingangInfo[] WareneingangsInfos { get; set; }
        public BuWkInfoBase[] BuWkInfos { get; set; }
        public ZUGPFeRDIndexInfo ZUGPFeRDIndexInfo { get; set; }
        public CWFHistoryEntry[] WfHistoryInfos { get; set; }
        public Uniarchiv.UACommon.WFIndexInfo[] WFIndexInfos { get; set; }
    }
}
