// Stand-in for the GdPicture imaging SDK: only the output format names the code passes on. The imaging itself
// is done with System.Drawing (UAWebCommon.Helpers.ImageHelper).
namespace GdPicture
{
    public enum DocumentFormat { DocumentPNG, DocumentTIFF }
}
