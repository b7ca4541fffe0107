using System.Drawing;
using System.Windows.Forms;

namespace FingertipDataAddin.Util
{
    /// <summary>
    /// Converts between .NET images and the OLE pictures that the ribbon callbacks exchange with
    /// Office, through AxHost's protected helpers.
    /// </summary>
    public class OleCreateConverter : AxHost
    {
        private OleCreateConverter()
            : base(string.Empty)
        {
        }

        public static stdole.IPictureDisp ImageToPictureDisp(Image image)
        {
            return (stdole.IPictureDisp)GetIPictureDispFromPicture(image);
        }

        public static Bitmap PictureDispToImage(stdole.IPictureDisp picture)
        {
            return (Bitmap)GetPictureFromIPictureDisp(picture);
        }
    }
}
