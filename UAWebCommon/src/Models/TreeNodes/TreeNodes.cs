/*
 * Nodes of the stack tree as the client holds them. ITreeNode gives only an ID and a text,
 * TreeNodeBase adds the display state, the position and a parent link, and each level adds what it
 * shows: document state flags for documents, and annotation, full-text and thumbnail for pages.
 */
using Uniarchiv.UACommonUD;

namespace UAWebCommon.Models.TreeNodes
{
    /// <summary>
    /// Knoten des Stapelbaums im Client
    /// </summary>
    public interface ITreeNode
    {
        string ID { get; set; }
        string TEXT { get; set; }
    }

    public abstract class TreeNodeBase : ITreeNode
    {
        public string ID { get; set; }
        public string TEXT { get; set; }
        public bool ACTIVE { get; set; }
        public bool BUSY { get; set; }
        public bool LOADED { get; set; }
        public bool MENU_VISIBLE { get; set; }
        public bool SELECTED { get; set; }
        public bool VISIBLE { get; set; }
        public bool EXPANDED { get; set; }
        public int OFFSET { get; set; }
        public int POSITION { get; set; }
        /// <summary>
        /// PARENT is typed as the interface, so a node can point to a node of any level.
        /// </summary>
        public ITreeNode PARENT { get; set; }
    }

    public class FolderTreeNode : TreeNodeBase
    {
    }

    public class DocTreeNode : TreeNodeBase
    {
        public ThumbSLightState SIGNAL_STATE { get; set; }
        public bool STAT_ARC { get; set; }
        public bool STAT_EXP_DMS { get; set; }
        public bool STAT_EXP_FIBU { get; set; }
        public bool STAT_GESP { get; set; }
    }

    public class PageTreeNode : TreeNodeBase
    {
        public bool ANNOTATION { get; set; }
        public bool FULLTEXT { get; set; }
        /// <summary>
        /// ThumbItem has no members, so THUMB carries no image data.
        /// </summary>
        public ThumbItem THUMB { get; set; }
    }

    /// <summary>
    /// Vorschaubild einer Seite (wird beim Import nicht erzeugt)
    /// </summary>
    public class ThumbItem
    {
    }
}
