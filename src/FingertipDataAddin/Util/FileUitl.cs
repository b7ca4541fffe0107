using System.IO;

namespace FingertipDataAddin.Util
{
    public static class FileUitl
    {
        /// <summary>
        /// Deletes the file when it exists. A file that cannot be deleted is left as it is.
        /// </summary>
        public static void SafeDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (IOException)
            {
            }
            catch (System.UnauthorizedAccessException)
            {
            }
        }
    }
}
