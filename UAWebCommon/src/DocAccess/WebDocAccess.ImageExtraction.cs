/*
 * Detects and crops a document in an image sent as base64. The string is cleaned, decoded into a
 * Bitmap and passed to DocImageExtractor together with optional corner points. The extractor's
 * rectangles, position and optional result image are copied into a response object, with the image
 * re-encoded as a PNG data URL. The string overload depends on the Bitmap overload, which turns
 * the flat coordinate array into points.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Principal;
using System.Text;
using System.Web;
using common_cs;
using Uniarchiv;
using Uniarchiv.Common;
using Uniarchiv.UACommonDlg.Wawi.BuWkMng;
using Uniarchiv.UACommonUD;
using Uniarchiv.UACommonUD.UADocPrinter;
using Uniarchiv.UAAnnotations;
using UAManagement;
using UAManagement.BBS;
using UAManagement.Capture;
using UAManagement.Context;
using UAManagement.Server;
using UAWebCommon.Helpers;
using UAWebCommon.Models.RequestInfos;

namespace UAWebCommon.DocAccess
{
    public partial class WebDocAccess
    {
        /// <summary>
        /// Removes line breaks, spaces and the PNG data-URL prefix so that Convert.FromBase64String
        /// gets bare base64. A prefix for any other image type is left in place.
        /// </summary>
        public string FixBase64ForImage(string base64Image)
        {
            StringBuilder sbText = new StringBuilder(base64Image, base64Image.Length);
            sbText.Replace("\r\n", string.Empty);
            sbText.Replace(" ", string.Empty);
            sbText.Replace("data:image/png;base64,", "");
            return sbText.ToString();
        }

        public ExtractDataImageResult ExtractDataImage(ExtractDataImage imgData)
        {
            if (imgData == null)
                return new ExtractDataImageResult();
            var base64image = FixBase64ForImage(imgData.base64Image);
            ExtractData extractData;
            // The three usings keep the stream, the decoded image and its Bitmap copy alive only
            // for the extraction call. All three are disposed before the result is read.
            using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(base64image)))
            using (Image decoded = Image.FromStream(stream))
            using (Bitmap image = new Bitmap(decoded))
                extractData = this.ExtractDataImage(image, imgData.dewarpRect, imgData.ceateOverlayImage, imgData.dewarpImage, (IMAGE_COLOR_MODE)imgData.imageColorMode);

            ExtractDataImageResult result = new ExtractDataImageResult();

            if (extractData == null)
                return result;
            result.originRect = extractData.originRect;
            result.curRect = extractData.curRect;
            result.curDewarpRect = extractData.curDewarpRect;
            result.pos = extractData.pos;
            // ResultImage is owned here. It is encoded into a data URL with the PNG prefix and
            // then disposed.
            if (extractData.ResultImage != null)
            {
                result.base64ResultImage = ConvertFileToBase64(ImageToByte(extractData.ResultImage), true);
                extractData.ResultImage.Dispose();
            }

            return result;
        }

        public ExtractData ExtractDataImage(Bitmap bitImage, float[] dewarpRect, bool createOverlayImage, bool dewarpImage, IMAGE_COLOR_MODE outImageColorMode)
        {
            ExtractData result = null;
            try
            {
                PointF[] dewarpPoints = null;
                var docExtractor = new DocImageExtractor();
                if (dewarpRect != null && dewarpRect.Length > 0)
                {
                    List<PointF> tmpPoints = new List<PointF>();
                    // dewarpRect holds x,y pairs, so [10,20,300,25] becomes (10,20) and (300,25).
                    // With an odd length the last i+1 index falls outside the array and throws.
                    for (int i = 0; i < dewarpRect.Length; i+=2)
                    {
                        tmpPoints.Add(new PointF(dewarpRect[i], dewarpRect[i + 1]));
                    }
                    dewarpPoints = tmpPoints.ToArray();
                }

                result = docExtractor.ExtractDocumentFromImage(bitImage, dewarpImage, outImageColorMode, createOverlayImage, dewarpPoints);
            }
            catch 
            {
                // The rethrow passes extractor exceptions to the caller unchanged.
                throw;
            }
            // A null from the extractor becomes an empty ExtractData, so this overload returns no
            // null after a completed call.
            if (result == null)
                return new ExtractData();


            return result;
        }
    }
}
