using UAManagement;

namespace UAWebCommon.Models
{
    /// <summary>
    /// The result envelope of the web API: one object in ResultObject, or several in ResultObjectCollection,
    /// and the error, if any.
    /// </summary>
    public class ObservableResult<T>
    {
        public ObservableResult(bool singleObject = true)
        {
        }

        public T ResultObject { get; set; }
        public T[] ResultObjectCollection { get; set; }
        public CManageError Error { get; set; }
    }
}
