/*
 * Data-contract result with a boolean flag and error text.
 */
using System;
using System.Runtime.Serialization;
using Uniarchiv.UAComClientWAWI;
using Uniarchiv.UACommonDlg.Wawi.BuWkMng;

namespace UAWebCaptureService.Models.Wareneingang
{
    [Serializable]
    [DataContract]
    public class WebBoolResult
    {
        [DataMember]
        public bool Result { get; set; }
        [DataMember]
        public string ErrorMsg { get; set; }

        /// <summary>
        /// The default state means success: Result is true and ErrorMsg is an empty, non-null
        /// string.
        /// </summary>
        public WebBoolResult()
        {
            Result = true;
            ErrorMsg = string.Empty;
        }

        /// <summary>
        /// Takes both values exactly as given, so ErrorMsg is null if sErrorMessage is null.
        /// </summary>
        public WebBoolResult(bool bResult, string sErrorMessage)
        {
            Result = bResult;
            ErrorMsg = sErrorMessage;
        }
    }
}
