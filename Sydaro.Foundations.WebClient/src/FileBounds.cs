namespace Sydaro.Foundations.WebClient
{
    /// <summary>
    /// Inclusive byte limits checked by the upload entry points; the download limits are not read
    /// by this library.
    /// </summary>
    public static class FileBounds
    {
        public const uint UPLOAD_MIN_FILE_SIZE = 16;
        public const uint UPLOAD_MAX_FILE_SIZE = 1000000000; // 1 GB

        public const uint DOWNLOAD_MIN_SIZE = 16;
        public const uint DOWNLOAD_MAX_SIZE = 81920; // 80 KB
    }
}
