/*
 * Plain property holders for drawing items. ClientItem carries a name and optional style values,
 * and ClientPath adds integer points and a closed flag. ClientPointText adds content and font
 * strings, ClientLayer groups items under string keys, and ClientRaster holds a source string and
 * an array of doubles.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace UAWebCommon.Helpers
{
    public class ClientItem
    {
        private string name = "";

        public string Name
        {
            get { return name; }
            set { name = value; }
        } 
        
        /// <summary>
        /// Style values are nullable, so null marks a value that was never set, as distinct from a
        /// default color or false.
        /// </summary>
        private Color? fillColor;

        public Color? FillColor
        {
            get { return fillColor; }
            set { fillColor = value; }
        }




        private Color? strokeColor;

        public Color? StrokeColor
        {
            get { return strokeColor; }
            set { strokeColor = value; }
        }


        private bool? visible;

        public bool? Visible
        {
            get { return visible; }
            set { visible = value; }
        }

        
        private float? opacity;

        public float? Opacity
        {
            get { return opacity; }
            set { opacity = value; }
        }


    }

    public class ClientPath : ClientItem 
    {

        private bool? closed;

        public bool? Closed
        {
            get { return closed; }
            set { closed = value; }
        }


        /// <summary>
        /// Uses System.Drawing.Point, so each coordinate is an int.
        /// </summary>
        private Point[] segments;

        public Point[] Segments
        {
            get { return segments; }
            set { segments = value; }
        }

    }

    /// <summary>
    /// Derives from ClientPath, so a text item also carries Segments and Closed next to its content
    /// and font.
    /// </summary>
    public class ClientPointText : ClientPath 
    {
        private string content;
        public string Content
        {
            get { return content; }
            set { content = value; }
        }

        private string _fontSize;

        public string FontSize
        {
            get { return _fontSize; }
            set { _fontSize = value; }
        }

        private string _font;

        public string Font
        {
            get { return _font; }
            set { _font = value; }
        }

    }

    public class ClientLayer : ClientItem
    {
        /// <summary>
        /// Starts as an empty dictionary; keys are unique, so adding an item under an existing key
        /// with Add throws, while the indexer replaces the old item.
        /// </summary>
        private Dictionary<string, ClientItem> items = new Dictionary<string, ClientItem>();

        public Dictionary<string, ClientItem> Items
        {
            get { return items; }
            set { items = value; }
        }

       



    }

    public class ClientRaster : ClientItem
    {
        private double[] _Matrix;

        public double[] Matrix
        {
            get { return _Matrix; }
            set { _Matrix = value; }
        }

        private string _Source;

        public string Source
        {
            get { return _Source; }
            set { _Source = value; }
        }

        


    }
}
