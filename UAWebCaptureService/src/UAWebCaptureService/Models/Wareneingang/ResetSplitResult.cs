/*
 * Data-contract result that carries a success flag, a message and an array of WebExtWeInfo. Each
 * public property only reads or writes its private backing field. Both the fields and the
 * properties carry DataMember, so a data contract serializer writes each value under both member
 * names.
 */
using System;
using System.Runtime.Serialization;
using Uniarchiv.UAComClientWAWI;
using Uniarchiv.UACommonDlg.Wawi.BuWkMng;

namespace UAWebCaptureService.Models.Wareneingang
{
    [Serializable]
    [DataContract]
    public class ResetSplitResult
    {
        [DataMember]
        private bool bResult;
        [DataMember]
        private string sMessage;
        [DataMember]
        private WebExtWeInfo[] _ExtWeInfo;

        [DataMember]
        public bool Result
        {
            get { return bResult; }
            set { bResult = value; }
        }

        [DataMember]
        public string Message
        {
            get { return sMessage; }
            set { sMessage = value; }
        }

        [DataMember]
        public WebExtWeInfo[] ExtWeInfo
        {
            get { return _ExtWeInfo; }
            set { _ExtWeInfo = value; }
        }

        /// <summary>
        /// Leaves Result false, and Message and ExtWeInfo null.
        /// </summary>
        public ResetSplitResult()
        {
        }

        /// <summary>
        /// Stores the three arguments as given. The array reference is kept, not copied.
        /// </summary>
        public ResetSplitResult(bool NewResult, string NewMessage, WebExtWeInfo[] NewExtWeInfo)
        {
            bResult = NewResult;
            sMessage = NewMessage;
            _ExtWeInfo = NewExtWeInfo;
        }
    }
}
