// Stand-in for the annotation library (Uniarchiv.UAAnnotations): an annotation file is XML whose root carries the
// format version in the attribute "Version"; loading and saving rewrites it in the current format.
using System;
using System.Xml.Linq;
using common_cs;

namespace Uniarchiv.UAAnnotations
{
    public enum ANNO_XMLFORMAT { UNKNOWN, UAANNO1_6_1_2, UAANNO1_6_1_3, UAANNO1_7 }

    public class UAAnnoManagement
    {
        private const string CurrentVersion = "1.7";
        private XDocument _Doc;

        public UAAnnoManagement(string sUser, bool bReadOnly, StampFileProvider stampProvider)
        {
        }

        public static ANNO_XMLFORMAT GetAnnoXMLFormat(string sFile)
        {
            switch ((string)XDocument.Load(sFile).Root.Attribute("Version"))
            {
                case "1.6.1.2": return ANNO_XMLFORMAT.UAANNO1_6_1_2;
                case "1.6.1.3": return ANNO_XMLFORMAT.UAANNO1_6_1_3;
                case CurrentVersion: return ANNO_XMLFORMAT.UAANNO1_7;
            }
            return ANNO_XMLFORMAT.UNKNOWN;
        }

        public bool Load(string sFile, IntPtr hWnd)
        {
            _Doc = XDocument.Load(sFile);
            return true;
        }

        public void Save(string sFile)
        {
            _Doc.Root.SetAttributeValue("Version", CurrentVersion);
            _Doc.Save(sFile);
        }
    }
}
