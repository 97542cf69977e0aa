/*
 * Shapes the data that the web client and the server exchange for the capture stack tree. The
 * client asks for a user's stacks, then for the nodes of one stack inside a window of positions,
 * leaving out excluded nodes, and gets back flat rows that each carry folder, document and page.
 * Move requests carry source and target positions together with the node level. The user's stack
 * filter and the description panels of stack, folder, document and page travel as plain values.
 */
using Uniarchiv.UACommonUD;
using UAManagement.Capture;

namespace UAWebCommon.Models
{
    /// <summary>
    /// Knotentypen des Stapelbaums (Werte wie in getdummystackrange: 1 = Heftung, 2 = Mappe)
    /// </summary>
    public enum NodeType
    {
        /// <summary>
        /// Each member's number is set explicitly, so reordering the members keeps their values,
        /// but changing a number changes the meaning of every value already sent or stored.
        /// </summary>
        Page = 0,
        Heftung = 1,
        Mappe = 2,
        Stapel = 3
    }

    /// <summary>
    /// Anfrage der Stapel eines Benutzers für Mandant und Modul
    /// </summary>
    public class StackInfoRequest
    {
        public int MANDNR { get; set; }
        public int KANZLEI { get; set; }
        public int BETRIEBNR { get; set; }
        public int MODUL { get; set; }
    }

    /// <summary>
    /// Ausgeschlossener Knoten (-1 = ganze Ebene)
    /// </summary>
    public class ExcludedNodesInfo
    {
        /// <summary>
        /// One field per level of the tree; for example FOLDER_POS 2 with DOC_POS -1 and PAGE_POS
        /// -1 names folder 2 with all of its documents and pages.
        /// </summary>
        public int FOLDER_POS { get; set; }
        public int DOC_POS { get; set; }
        public int PAGE_POS { get; set; }
    }

    /// <summary>
    /// Anfrage der echten Knoten eines Stapels in einem Positionsfenster
    /// </summary>
    public class StackNodeRequestInfo
    {
        /// <summary>
        /// Each level has its own START/END pair, so the window is set separately for folders,
        /// documents and pages; EXCLUDEARRAY then takes single nodes or whole levels out of that
        /// window.
        /// </summary>
        public int START_POS_MAPPE { get; set; }
        public int END_POS_MAPPE { get; set; }
        public int START_POS_HEFT { get; set; }
        public int END_POS_HEFT { get; set; }
        public int START_POS_PAGE { get; set; }
        public int END_POS_PAGE { get; set; }
        public int BETRIEBNR { get; set; }
        public int KANZLEI { get; set; }
        public int MANDNR { get; set; }
        public int MODUL { get; set; }
        public string USER { get; set; }
        public string STAPEL_ID { get; set; }
        public ExcludedNodesInfo[] EXCLUDEARRAY { get; set; }
    }

    /// <summary>
    /// Eine Zeile des Stapelbaums: Mappe, Heftung und Seite mit ihren Positionen ("M", "M;H", "M;H;P")
    /// </summary>
    public class RealTreeNode
    {
        public string PAGE { get; set; }
        public string PAGE_ID { get; set; }
        public int PAGE_POS { get; set; }
        /// <summary>
        /// The *_POS_ID fields hold the position paths the summary lists ("M", "M;H", "M;H;P"),
        /// while PAGE_POS is only the page's own number.
        /// </summary>
        public string PAGE_POS_ID { get; set; }
        public string HEFT { get; set; }
        public string HEFT_ID { get; set; }
        public string HEFT_POS_ID { get; set; }
        public string JOB_ID_HEFT { get; set; }
        public string MAPPE { get; set; }
        public string MAPPE_ID { get; set; }
        public string MAPPE_POS_ID { get; set; }
        public string JOB_ID { get; set; }
        /// <summary>
        /// SIGNAL_STATE and the four STAT_ flags have the same names and types as the members of
        /// DocTreeNode, so a row's document state maps onto a document node one to one.
        /// </summary>
        public ThumbSLightState SIGNAL_STATE { get; set; }
        public bool STAT_ARC { get; set; }
        public bool STAT_EXP_DMS { get; set; }
        public bool STAT_EXP_FIBU { get; set; }
        public bool STAT_GESP { get; set; }
        public bool HAS_ANNO { get; set; }
        public bool HAS_FULLTEXT { get; set; }
        public FolderTypes FOLDER_TYPE { get; set; }
    }

    /// <summary>
    /// One move: the node SourceNodeID, found under SourceNodeParentID at SourcePos, goes to
    /// TargetPos under TargetNodeID.
    /// </summary>
    public class MovingParameters
    {
        public string TargetNodeID { get; set; }
        public int TargetPos { get; set; }
        public string SourceNodeID { get; set; }
        public string SourceNodeParentID { get; set; }
        public int SourcePos { get; set; }
    }

    public class MovingSingleRequest
    {
        public MovingParameters MovingParameters { get; set; }
        public NodeType NodeType { get; set; }
    }

    /// <summary>
    /// A single NodeType covers the whole array, so every move in one request has to be on the same
    /// level of the tree.
    /// </summary>
    public class MovingMultiRequest
    {
        public MovingParameters[] MovingParameters { get; set; }
        public NodeType NodeType { get; set; }
    }

    /// <summary>
    /// Stapelfilter des Benutzers (Werte der Filter-Enums)
    /// </summary>
    public class CStackFilterWebInfo
    {
        /// <summary>
        /// The filters are carried as ints rather than as the enum types, so the client sends and
        /// receives the bare numbers of the filter enums.
        /// </summary>
        public int ARCHIVING_STATE { get; set; }
        public int EDITING_STATE { get; set; }
        public int EXPORTING_STATE { get; set; }
        public int SIGNALLIGHT_STATE { get; set; }
    }

    /// <summary>
    /// The creation time and the size are strings, not a DateTime or a number, so they are
    /// formatted before they are set here.
    /// </summary>
    public class CPageDescriptionInfo
    {
        public string SYS_ID { get; set; }
        public int POS { get; set; }
        public string PDOC_ID { get; set; }
        public string PDOC_NAME { get; set; }
        public string PDOC_EXTENSION { get; set; }
        public string PDOC_CREATOR { get; set; }
        public string PDOC_CREATE_DATATIME { get; set; }
        public string PDOC_SIZE_KB { get; set; }
        public string PTXT_ID { get; set; }
        public string PANNO_ID { get; set; }
    }

    /// <summary>
    /// The export, lock and archive states are bare ints; ARCHIVE_ID goes with ARCHIVE_STATE.
    /// </summary>
    public class CDocumentDescriptionInfo
    {
        public string SYS_ID { get; set; }
        public string NAME { get; set; }
        public string MODIFY_DATE { get; set; }
        public string CREATOR { get; set; }
        public int PAGE_COUNT { get; set; }
        public int EXPORT_FIBU_STATE { get; set; }
        public int EXPORT_DMS_STATE { get; set; }
        public int LOCK_STATE { get; set; }
        public int ARCHIVE_STATE { get; set; }
        public string ARCHIVE_ID { get; set; }
    }

    public class CFolderDescriptionInfo
    {
        public string SYS_ID { get; set; }
        public string NAME { get; set; }
        public string MODIFY_DATE { get; set; }
        public string CREATOR { get; set; }
        public int DOC_COUNT { get; set; }
        public int PAGE_COUNT { get; set; }
    }

    /// <summary>
    /// A stack counts three levels (folders, documents, pages), a folder only two; TYPE is text,
    /// not an enum.
    /// </summary>
    public class CStackDescriptionInfo
    {
        public string SYS_ID { get; set; }
        public string NAME { get; set; }
        public string MODIFY_DATE { get; set; }
        public string CREATOR { get; set; }
        public string TYPE { get; set; }
        public int FOLDER_COUNT { get; set; }
        public int DOC_COUNT { get; set; }
        public int PAGE_COUNT { get; set; }
    }
}
