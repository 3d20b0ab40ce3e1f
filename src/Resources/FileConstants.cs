namespace Peltebex.ProofMate.Common
{
    public static class FileExtensions
    {
        // OCR sidecar beside each image; the same extension as ProjectConstants/EditorService.
        public const string OcrJson = ".jres";
    }
}

namespace Peltebex.ProofMate.Configuration
{
    public static class Constants
    {
        // Folder file list, the name SearchViewModel and BackgroundOcrViewModel write too.
        public const string FilesSave = "info.json";
    }
}

namespace Peltebex.ProofMate.Services
{
    public static class EditorService
    {
        public const string OcrFileExtension = ".jres";
    }
}

namespace Peltebex.ProofMate.Resources
{
    public static class ProjectConstants
    {
        public const string OcrFileExtension = ".jres";
        // The folder file list that marks a folder as a project (see Constants.FilesSave).
        public const string ProjectFileName = "info.json";
    }

    public static class IOPath
    {
        // File-picker patterns for images.
        public static class Extension
        {
            public const string JPG = "*.jpg";
            public const string JPEG = "*.jpeg";
            public const string PNG = "*.png";
            public const string BMP = "*.bmp";
            public const string TIF = "*.tif";
            public const string TIFF = "*.tiff";
            public const string GIF = "*.gif";
        }
    }

    public static class DocumentConst
    {
        // Compared with ActionEnum names in LogService.LogTime.
        public const string NextDocument = "PageDown";
        public const string PrevDocument = "PageUp";
    }
}
