namespace Repository.Consts
{
    /// <summary>
    /// Constants shared by the repository classes.
    /// </summary>
    public static class RepositoryConsts
    {
        /// <summary>
        /// MIME types in the order TRepFile.ExtensionToFileType indexes them: html, text, jpeg, gif,
        /// tiff, bmp, wav, midi, mp3, ra, mpeg, mpv2, avi, quicktime, ram/rm, pdf, rtf, doc, xls,
        /// ppt, png.
        /// </summary>
        public static readonly string[] TheContentTypes = {
            "text/html", "text/plain", "image/jpeg", "image/gif", "image/tiff", "image/bmp",
            "audio/wav", "audio/midi", "audio/mpeg", "audio/x-pn-realaudio", "video/mpeg",
            "video/mpeg", "video/x-msvideo", "video/quicktime", "application/vnd.rn-realmedia",
            "application/pdf", "application/rtf", "application/msword", "application/vnd.ms-excel",
            "application/vnd.ms-powerpoint", "image/png" };
    }
}
