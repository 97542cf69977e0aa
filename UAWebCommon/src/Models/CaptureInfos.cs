/*
 * Plain data classes for the capture tree and for service messages. A folder holds its documents
 * and a document holds its pages, and each child also carries its parent's ID (StapeId, MappenId)
 * next to the nested list. TransportMessageData wraps a MessageInfo together with free-form custom
 * data. The finished-job argument types share one base and differ only by their type.
 */
using System;
using System.Collections.Generic;

namespace UAWebCommon.Models
{
    /// <summary>
    /// Mappe eines Stapels (SYS_MAPPEN)
    /// </summary>
    public class CFolderInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// ID of the stack the folder belongs to.
        /// </summary>
        public string StapeId { get; set; }
        public string Ersteller { get; set; }
        public DateTime ErstelltAm { get; set; }
        public string ProjectNr { get; set; }
        public int Pos { get; set; }
        public int Type { get; set; }
        /// <summary>
        /// The documents of this folder, each with MappenId set to this folder's Id.
        /// </summary>
        public List<CDocumentInfo> Documents { get; set; }
    }

    /// <summary>
    /// Heftung einer Mappe (SYS_DMS_HEFT)
    /// </summary>
    public class CDocumentInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// ID of the folder that holds the document, matching CFolderInfo.Id.
        /// </summary>
        public string MappenId { get; set; }
        public string Ersteller { get; set; }
        public DateTime ErstelltAm { get; set; }
        public string ARCHIVID { get; set; }
        public int Pos { get; set; }
        public int STAT_ARC { get; set; }
        public int STAT_EXP_DMS { get; set; }
        public int STAT_EXP_FIBU { get; set; }
        public int STAT_GESP { get; set; }
        public int FROM_MULTITIFF { get; set; }
        public int HAS_ALL_DATA { get; set; }
        public int ERROR_FLAG { get; set; }
        public int SIGNAL_STATE { get; set; }
        public int READ_ONLY { get; set; }
        /// <summary>
        /// The pages of this document; a page carries only its ID.
        /// </summary>
        public List<CPageInfo> Pages { get; set; }
    }

    /// <summary>
    /// Seite einer Heftung (SYS_DMS_PAGES)
    /// </summary>
    public class CPageInfo
    {
        public string Id { get; set; }
    }

    /// <summary>
    /// Nachricht an den AppInstance-Dienst (PUT api/auth/AppInstance/SendMessage)
    /// </summary>
    public class TransportMessageData
    {
        public string sessionUID { get; set; }
        public MessageInfo messageInfo { get; set; }
        /// <summary>
        /// Declared as object, so any value can be sent with the message and its shape is left to
        /// the receiver.
        /// </summary>
        public object customData { get; set; }
    }

    public class MessageInfo
    {
        public int instanceType { get; set; }
        public int messageType { get; set; }
        public string messageUID { get; set; }
        public string senderUID { get; set; }
    }

    /// <summary>
    /// Ergebnis einer Hintergrundarbeit an einem Knoten
    /// </summary>
    public class NodeJobFinishedEventArgs
    {
        /// <summary>
        /// Whether the job succeeded; sError holds the reason when it did not.
        /// </summary>
        public bool bResult { get; set; }
        public string sError { get; set; }
        public string sNodeUID { get; set; }
        public NodeType nodeType { get; set; }
    }

    /// <summary>
    /// This and the two classes below add no members to NodeJobFinishedEventArgs and differ from it
    /// only in type.
    /// </summary>
    public class ArchiveDocumentFinishedEventArgs : NodeJobFinishedEventArgs
    {
    }

    public class DataExtractionFinishedEventArgs : NodeJobFinishedEventArgs
    {
    }

    public class AnalyseFinishedEventArgs : NodeJobFinishedEventArgs
    {
    }
}
