// Stand-in for the Uniarchiv.UACommon library: the workflow field value the web client reads and sends back.
namespace Uniarchiv.UACommon
{
    /// <summary>The value of one workflow data field of a step (sVendorId: the step's user code).</summary>
    public class WFIndexInfo
    {
        public string ARCFIELD { get; set; }
        public int DMSExecutionType { get; set; }
        public int DMSFIELDTYPE { get; set; }
        public string DocID { get; set; }
        public int EXT_ART { get; set; }
        public int FELDART { get; set; }
        public string FeldID { get; set; }
        public string Name { get; set; }
        public string VALUE { get; set; }
        public string sWF_ID { get; set; }
        public string sVendorId { get; set; }
    }
}
