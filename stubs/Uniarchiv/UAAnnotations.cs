// Stand-in for the annotation library Uniarchiv.UAAnnotations: the notes of a page (rectangle, box, note,
// highlight, text note, stamp, free drawing) with author and time, kept in an .ann file (XML: root UAANNO with
// the format Version, one Note element a note; Save writes the current format 1.7), and drawn with System.Drawing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using common_cs;
using UAManagement.Interfaces;

namespace Uniarchiv.UAAnnotations
{
    public enum ANNO_XMLFORMAT { UNKNOWN, UAANNO1_6_1_2, UAANNO1_6_1_3, UAANNO1_7 }

    public class Layer
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public ANNENUM Type { get; set; }
        public Rectangle Bounds { get; set; }
        public string Author { get; set; }
        public DateTime Created { get; set; }
        public Color StrokeColor { get; set; }
        public Color FillColor { get; set; }
        public float Opacity { get; set; } = 1;
        public string Text { get; set; }
        public string StampName { get; set; }
        /// <summary>The stroke of a free drawing, in page coordinates.</summary>
        public Point[] Points { get; set; }

        /// <summary>Draws the note in page coordinates.</summary>
        public virtual void Draw(Graphics g, StampFileProvider stamps)
        {
            Rectangle r = Bounds;
            int alpha = (int)(255 * Math.Max(0, Math.Min(1, Opacity)));
            using (Pen pen = new Pen(Color.FromArgb(alpha, StrokeColor), 3))
            using (Brush fill = new SolidBrush(Color.FromArgb(FillColor.A * alpha / 255, FillColor)))
            {
                switch (Type)
                {
                    case ANNENUM.ANNENUM_FREE_DRAW:
                        if (Points != null && Points.Length > 1)
                            g.DrawLines(pen, Points);
                        break;
                    case ANNENUM.ANNENUM_USTAMP:
                        string sStamp = StampName != null && stamps != null ? stamps.GetStampFile(StampName) : null;
                        if (sStamp != null)
                            using (Image img = Image.FromStream(new MemoryStream(File.ReadAllBytes(sStamp))))
                                g.DrawImage(img, r);
                        else
                        {
                            g.DrawRectangle(pen, r);
                            DrawText(g, r, Text);
                        }
                        break;
                    default:
                        g.FillRectangle(fill, r);
                        g.DrawRectangle(pen, r);
                        if (!string.IsNullOrEmpty(Text))
                            DrawText(g, r, Text);
                        break;
                }
            }
        }

        private void DrawText(Graphics g, Rectangle r, string sText)
        {
            using (Font font = new Font(FontFamily.GenericSansSerif, 12))
            using (Brush brush = new SolidBrush(StrokeColor))
                g.DrawString(sText ?? "", font, brush, r);
        }
    }

    public class HighlightLayer : Layer
    {
        public bool VisibleLayer { get; set; } = true;
        public Color HighlightColor { get { return FillColor; } set { FillColor = Color.FromArgb(96, value); } }
        public bool DesignMode { get; set; }
        public bool VisibleAutor { get; set; } = true;
    }

    public class AnnoManager
    {
        public List<Layer> Notes { get; } = new List<Layer>();
    }

    public class UAAnnoManagement
    {
        private readonly string _sAuthor;

        public UAAnnoManagement(string sAuthor, bool bReadOnly, StampFileProvider stampProvider)
        {
            _sAuthor = sAuthor;
            StampProvider = stampProvider;
        }

        public AnnoManager Manager { get; } = new AnnoManager();
        public StampFileProvider StampProvider { get; private set; }

        /// <summary>A new note of that kind with the author's defaults, added to the notes; null for an unknown kind.</summary>
        public Layer CreateNewStdAnnotation(ANNENUM type, Rectangle rect)
        {
            return CreateNewStdAnnotation(type, rect, null);
        }

        public Layer CreateNewStdAnnotation(ANNENUM type, Rectangle rect, string sStampName)
        {
            if (!Enum.IsDefined(typeof(ANNENUM), type))
                return null;
            Layer layer = type == ANNENUM.ANNENUM_HIGHLITE ? new HighlightLayer() : new Layer();
            layer.Type = type;
            layer.Bounds = rect;
            layer.Author = _sAuthor;
            layer.Created = DateTime.Now;
            layer.StrokeColor = Color.Red;
            layer.FillColor = Color.Transparent;
            switch (type)
            {
                case ANNENUM.ANNENUM_BOX:
                    layer.FillColor = Color.White;
                    layer.StrokeColor = Color.Black;
                    break;
                case ANNENUM.ANNENUM_HIGHLITE:
                    ((HighlightLayer)layer).HighlightColor = Color.Yellow;
                    layer.StrokeColor = Color.FromArgb(96, Color.Yellow);
                    break;
                case ANNENUM.ANNENUM_NOTIZ:
                case ANNENUM.ANNENUM_TEXT_NOTE:
                    layer.FillColor = Color.LightYellow;
                    layer.StrokeColor = Color.Black;
                    layer.Text = "";
                    break;
                case ANNENUM.ANNENUM_USTAMP:
                    layer.StampName = sStampName;
                    layer.Text = _sAuthor + " " + layer.Created.ToString("dd.MM.yyyy HH:mm");
                    break;
                case ANNENUM.ANNENUM_FREE_DRAW:
                    layer.Points = new[] { rect.Location, new Point(rect.Right, rect.Bottom) };
                    break;
            }
            Manager.Notes.Add(layer);
            return layer;
        }

        /// <summary>The format of the file by the Version attribute of its root; Save writes the current one (1.7).</summary>
        public static ANNO_XMLFORMAT GetAnnoXMLFormat(string sFile)
        {
            using (FileStream fs = File.OpenRead(sFile))
            {
                switch ((string)XDocument.Load(fs).Root.Attribute("Version"))
                {
                    case "1.6.1.2": return ANNO_XMLFORMAT.UAANNO1_6_1_2;
                    case "1.6.1.3": return ANNO_XMLFORMAT.UAANNO1_6_1_3;
                    case "1.7": return ANNO_XMLFORMAT.UAANNO1_7;
                }
            }
            return ANNO_XMLFORMAT.UNKNOWN;
        }

        public bool Load(string sFile, IntPtr hWnd)
        {
            return Load(sFile);
        }

        public bool Load(string sAnnFile)
        {
            try
            {
                XDocument xml;
                using (FileStream fs = File.OpenRead(sAnnFile))
                    xml = XDocument.Load(fs);
                foreach (XElement e in xml.Root.Elements("Note"))
                {
                    Layer layer = (string)e.Attribute("Type") == ANNENUM.ANNENUM_HIGHLITE.ToString() ? new HighlightLayer() : new Layer();
                    layer.Id = (string)e.Attribute("Id");
                    layer.Type = (ANNENUM)Enum.Parse(typeof(ANNENUM), (string)e.Attribute("Type"));
                    int[] b = ((string)e.Attribute("Bounds")).Split(',').Select(int.Parse).ToArray();
                    layer.Bounds = new Rectangle(b[0], b[1], b[2], b[3]);
                    layer.Author = (string)e.Attribute("Author");
                    layer.Created = DateTime.Parse((string)e.Attribute("Created"), CultureInfo.InvariantCulture);
                    layer.StrokeColor = Color.FromArgb(int.Parse((string)e.Attribute("Stroke")));
                    layer.FillColor = Color.FromArgb(int.Parse((string)e.Attribute("Fill")));
                    layer.Opacity = float.Parse((string)e.Attribute("Opacity"), CultureInfo.InvariantCulture);
                    layer.Text = (string)e.Attribute("Text");
                    layer.StampName = (string)e.Attribute("Stamp");
                    string sPoints = (string)e.Attribute("Points");
                    if (!string.IsNullOrEmpty(sPoints))
                        layer.Points = sPoints.Split(' ').Select(p => p.Split(',')).Select(p => new Point(int.Parse(p[0]), int.Parse(p[1]))).ToArray();
                    Manager.Notes.Add(layer);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public FileInfo Save(string sPath)
        {
            var root = new XElement("UAANNO", new XAttribute("Version", "1.7"), Manager.Notes.Select(n => new XElement("Note",
                new XAttribute("Id", n.Id),
                new XAttribute("Type", n.Type.ToString()),
                new XAttribute("Bounds", string.Join(",", n.Bounds.X, n.Bounds.Y, n.Bounds.Width, n.Bounds.Height)),
                new XAttribute("Author", n.Author ?? ""),
                new XAttribute("Created", n.Created.ToString("o", CultureInfo.InvariantCulture)),
                new XAttribute("Stroke", n.StrokeColor.ToArgb()),
                new XAttribute("Fill", n.FillColor.ToArgb()),
                new XAttribute("Opacity", n.Opacity.ToString(CultureInfo.InvariantCulture)),
                n.Text == null ? null : new XAttribute("Text", n.Text),
                n.StampName == null ? null : new XAttribute("Stamp", n.StampName),
                n.Points == null ? null : new XAttribute("Points", string.Join(" ", n.Points.Select(p => p.X + "," + p.Y))))));
            using (FileStream fs = File.Create(sPath))
                new XDocument(root).Save(fs);
            return new FileInfo(sPath);
        }
    }
}
