/*
 * Turns annotation notes into client layers and back. ConvertToClientLayers always sends a
 * rendered raster, and sends the editable items only when the rights allow it. The JSON round trip
 * uses _settings, whose converter rebuilds each item as its concrete subtype.
 * MergeClientAnnotations then writes the client's layers back into the manager's notes list in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UAManagement.Interfaces;
using UAWebCommon.DocAccess;
using Uniarchiv.UAAnnotations;

namespace UAWebCommon.Helpers
{
    /// <summary>
    /// Wandelt die Annotationen der Seite in das JSON des Web-Clients und zurück. Eine Annotation ist eine ClientLayer
    /// (Name = ID der Annotation) mit den Items "SHAPE" (ClientPath, Name = Annotationsart, Segmente = Eckpunkte bzw.
    /// Strich), "TEXT" (ClientPointText), "STAMP" (Name = Stempel) und "RASTER_LAYER" (ClientRaster: die gezeichnete
    /// Annotation als PNG-Data-URL, Matrix = Verschiebung auf ihre Mitte).
    /// </summary>
    public static class UAAnnoJSONConverter
    {
        /// <summary>
        /// Ignoring nulls keeps unset values such as colours out of the JSON. The converter lets
        /// values typed ClientItem, such as those in Items, come back as their subtype.
        /// </summary>
        private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Converters = { new ClientItemConverter() }
        };

        public static ClientLayer[] ConvertToClientLayers(Layer[] layers)
        {
            // With no rights, author or tag given, every layer is editable and named by the bare
            // note ID.
            return ConvertToClientLayers(layers, null, null, null);
        }

        /// <summary>
        /// Read-only annotations (accessRights READONLY, or with sEditorAuthor another author's) get the raster only,
        /// so the client cannot change them; sLayerTag is put before the layer names.
        /// </summary>
        public static ClientLayer[] ConvertToClientLayers(Layer[] layers, AnnoAccessRights accessRights, string sEditorAuthor, string sLayerTag)
        {
            List<ClientLayer> result = new List<ClientLayer>();
            foreach (Layer layer in layers)
            {
                // Both conditions must hold. For example, accessRights null, sEditorAuthor "A" and
                // layer.Author "B" give false, so only the raster is sent.
                bool bEditable = (accessRights == null || accessRights.Mode != AccessMode.READONLY)
                    && (sEditorAuthor == null || sEditorAuthor == layer.Author);
                // With sLayerTag "T" and note ID "5" the layer is named "T_5"; with no tag the
                // name is just "5".
                ClientLayer clientLayer = new ClientLayer { Name = (sLayerTag == null ? "" : sLayerTag + "_") + layer.Id, Visible = true };
                if (bEditable)
                {
                    // Non-free-draw types send the four Bounds corners as a closed path. Free draw
                    // sends its points as an open path, or the corners, still open, when it has no
                    // points.
                    clientLayer.Items["SHAPE"] = new ClientPath
                    {
                        Name = layer.Type.ToString(),
                        Closed = layer.Type != ANNENUM.ANNENUM_FREE_DRAW,
                        Segments = layer.Type == ANNENUM.ANNENUM_FREE_DRAW && layer.Points != null ? layer.Points : Corners(layer.Bounds),
                        StrokeColor = layer.StrokeColor,
                        FillColor = layer.FillColor,
                        Opacity = layer.Opacity
                    };
                    if (layer.Text != null)
                        clientLayer.Items["TEXT"] = new ClientPointText { Name = "TEXT", Content = layer.Text, Segments = new[] { layer.Bounds.Location } };
                    if (layer.StampName != null)
                        clientLayer.Items["STAMP"] = new ClientItem { Name = layer.StampName };
                }
                // The raster is added for every layer, editable or not, so the client can always
                // display the note.
                clientLayer.Items["RASTER_LAYER"] = Render(layer);
                result.Add(clientLayer);
            }
            return result.ToArray();
        }

        public static ClientLayer[] ConvertToClientLayers(string json)
        {
            // Empty text, whitespace or a JSON null all give an empty array, never null.
            if (string.IsNullOrWhiteSpace(json))
                return new ClientLayer[0];
            return JsonConvert.DeserializeObject<ClientLayer[]>(json, _settings) ?? new ClientLayer[0];
        }

        public static string ConvertToJSON(ClientLayer[] layers)
        {
            // The converter cannot write, so items are serialized by the default writer with their
            // own members.
            return JsonConvert.SerializeObject(layers, _settings);
        }

        /// <summary>
        /// Makes the notes match the client's layers: a layer with a known ID updates that note, one with a new ID
        /// becomes a new note, a layer without "SHAPE" (read-only) leaves its note as it is, and notes the client no
        /// longer has are removed.
        /// </summary>
        public static void MergeClientAnnotations(ClientLayer[] clientLayers, UAAnnoManagement annoManagement)
        {
            // The manager's list is changed in place. keep collects the IDs that survive the final
            // RemoveAll.
            List<Layer> notes = annoManagement.Manager.Notes;
            HashSet<string> keep = new HashSet<string>();
            foreach (ClientLayer clientLayer in clientLayers)
            {
                // The layer name is compared to the note ID exactly.
                Layer note = notes.FirstOrDefault(n => n.Id == clientLayer.Name);
                ClientItem item;
                ClientPath shape = clientLayer.Items.TryGetValue("SHAPE", out item) ? item as ClientPath : null;
                ANNENUM type;
                // Besides a missing SHAPE, a shape with no points or with a name that is not an
                // ANNENUM value is treated the same way: the matching note is kept unchanged.
                if (shape == null || shape.Segments == null || shape.Segments.Length == 0 || !Enum.TryParse(shape.Name, out type))
                {
                    if (note != null)
                        keep.Add(note.Id);
                    continue;
                }
                // For example, corners (10,20), (50,20), (50,80), (10,80) give X 10, Y 20, width
                // 40 and height 60.
                Rectangle bounds = Rectangle.FromLTRB(shape.Segments.Min(p => p.X), shape.Segments.Min(p => p.Y), shape.Segments.Max(p => p.X), shape.Segments.Max(p => p.Y));
                string sStamp = clientLayer.Items.TryGetValue("STAMP", out item) ? item.Name : null;
                // A note cannot change its type in place, so it is replaced by a new one. For a
                // new ID, note is null and Remove(null) just returns false.
                if (note == null || note.Type != type)
                {
                    notes.Remove(note);
                    // An empty layer name keeps the ID that the manager generated.
                    string sId = string.IsNullOrEmpty(clientLayer.Name) ? null : clientLayer.Name;
                    note = annoManagement.CreateNewStdAnnotation(type, bounds, sStamp);
                    // When no note can be created the layer is skipped, and its ID is not added to
                    // keep.
                    if (note == null)
                        continue;
                    note.Id = sId ?? note.Id;
                }
                note.Bounds = bounds;
                // A missing STAMP item keeps the old stamp name rather than clearing it.
                note.StampName = sStamp ?? note.StampName;
                if (type == ANNENUM.ANNENUM_FREE_DRAW)
                    note.Points = shape.Segments;
                // Colours and opacity change only when the client sent them; null keeps the note's
                // value.
                if (shape.StrokeColor.HasValue)
                    note.StrokeColor = shape.StrokeColor.Value;
                if (shape.FillColor.HasValue)
                    note.FillColor = shape.FillColor.Value;
                if (shape.Opacity.HasValue)
                    note.Opacity = shape.Opacity.Value;
                // A missing TEXT item, or one that is not ClientPointText, leaves the text
                // unchanged.
                if (clientLayer.Items.TryGetValue("TEXT", out item) && item is ClientPointText)
                    note.Text = ((ClientPointText)item).Content;
                keep.Add(note.Id);
            }
            // Notes whose IDs were not kept, such as those the client no longer lists, are dropped
            // here.
            notes.RemoveAll(n => !keep.Contains(n.Id));
        }

        private static Point[] Corners(Rectangle r)
        {
            // The corners run clockwise from top left, so (0,0) with size 10×5 gives (0,0),
            // (10,0), (10,5), (0,5).
            return new[] { new Point(r.Left, r.Top), new Point(r.Right, r.Top), new Point(r.Right, r.Bottom), new Point(r.Left, r.Bottom) };
        }

        /// <summary>The note drawn on a transparent PNG of its size (plus the stroke).</summary>
        private static ClientRaster Render(Layer layer)
        {
            // A two-pixel margin on each side leaves room for a stroke drawn on the edge.
            const int pad = 2;
            Rectangle r = layer.Bounds;
            // Free-draw notes are sized by the box around their points instead of by Bounds.
            if (layer.Type == ANNENUM.ANNENUM_FREE_DRAW && layer.Points != null && layer.Points.Length > 0)
                r = Rectangle.FromLTRB(layer.Points.Min(p => p.X), layer.Points.Min(p => p.Y), layer.Points.Max(p => p.X), layer.Points.Max(p => p.Y));
            // Math.Max keeps the bitmap at least 1×1 when the note has zero size.
            using (Bitmap bmp = new Bitmap(Math.Max(1, r.Width + 2 * pad), Math.Max(1, r.Height + 2 * pad), PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    // Moves page coordinates so that the note's top-left corner lands at (pad,
                    // pad); a note at (100,50) is drawn at (2,2).
                    g.TranslateTransform(pad - r.X, pad - r.Y);
                    layer.Draw(g, null);
                }
                using (MemoryStream ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Png);
                    // The matrix is an identity transform moved to the note's centre, so bounds at
                    // (100,50) with size 40×20 give 120 and 60. The PNG is embedded as a Base64
                    // data URL.
                    return new ClientRaster
                    {
                        Name = "RASTER_LAYER",
                        Matrix = new double[] { 1, 0, 0, 1, r.X + r.Width / 2.0, r.Y + r.Height / 2.0 },
                        Source = "data:image/png;base64," + Convert.ToBase64String(ms.ToArray())
                    };
                }
            }
        }

        /// <summary>
        /// Reads an item of a layer as the client type its members show.
        /// </summary>
        private class ClientItemConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                // Only the exact ClientItem type is handled, so members declared as a subtype use
                // the normal reader.
                return objectType == typeof(ClientItem);
            }

            /// <summary>
            /// With CanWrite false, Json.NET writes items by default serialization and never calls
            /// WriteJson.
            /// </summary>
            public override bool CanWrite { get { return false; } }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null)
                    return null;
                JObject o = JObject.Load(reader);
                // The first match wins. A text object also has Segments, so Content must be tested
                // before Segments; otherwise text would be read as a path.
                ClientItem item = o["Source"] != null || o["Matrix"] != null ? new ClientRaster()
                    : o["Items"] != null ? new ClientLayer()
                    : o["Content"] != null ? new ClientPointText()
                    : o["Segments"] != null || o["Closed"] != null ? new ClientPath()
                    : new ClientItem();
                // Populate fills the chosen object from a new reader over the loaded JObject,
                // because Load has already consumed the original reader.
                serializer.Populate(o.CreateReader(), item);
                return item;
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }
    }
}
