using UAManagement.Fibu;
using UAManagement.Helpers;

namespace UAWebCommon.Models
{
    /// <summary>
    /// The index of a document for the web client: index values and the accounting main index.
    /// </summary>
    public class CapIndexInfoObjects
    {
        public StringKeyValuePaarInfo[] DocIndexInfos { get; set; }
        public SysBuMainInfoBase BuMainInfoBase { get; set; }
    }
}
