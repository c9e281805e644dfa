/*
 * Payload of an uploaded file: its name, its full text and which log it is.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Downloader.StatisticsMessaging
{
    class FileMessage
    {
        public enum UploadFileType { DotNetLog, MsiLog }

        public string FileName { get; set; }

        public string Content { get; set; }

        /// <summary>
        /// The converter writes the type by name, such as MsiLog, not as a number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public UploadFileType FileType { get; set; }
    }
}
