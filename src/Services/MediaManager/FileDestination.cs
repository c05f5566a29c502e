/*
 * JSON payload pairing a media file id with the path it should go to.
 */
using Newtonsoft.Json;

namespace QUALARA.EasyCreator.Services.MediaManager
{
    public class FileDestination
    {
        [JsonProperty("fileId")]
        public int FileId { get; set; }

        [JsonProperty("destPath")]
        public string DestPath { get; set; }
    }
}
