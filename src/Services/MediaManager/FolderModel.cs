/*
 * Newtonsoft-serialized node of a media folder tree: each FolderModel describes one folder's
 * identity, path, file count, depth and display styling, and nests its subfolders in Children.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace QUALARA.EasyCreator.Services.MediaManager
{
    public class FolderModel
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("desc")]
        public string Description { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("parentId")]
        public int? ParentId { get; set; }

        [JsonProperty("numFiles")]
        public int NumFiles { get; set; }

        [JsonProperty("depth")]
        public int Depth { get; set; }

        [JsonProperty("isAlbum")]
        public bool IsAlbum { get; set; }

        [JsonProperty("album")]
        public string AlbumName { get; set; }

        [JsonProperty("icon")]
        public string Icon { get; set; }

        [JsonProperty("color")]
        public string Color { get; set; }

        [JsonProperty("overlayIcon")]
        public string OverlayIcon { get; set; }

        [JsonProperty("overlayColor")]
        public string OverlayColor { get; set; }

        [JsonProperty("canDetectTracks")]
        public bool CanDetectTracks { get; set; }

        /// <summary>
        /// Recursive: the same shape repeats at every depth, and it may be null.
        /// </summary>
        [JsonProperty("children")]
        public List<FolderModel> Children { get; set; }

        /// <summary>
        /// Computed from Id: any negative id marks a special entry, so -1 gives true and 0 gives
        /// false. Newtonsoft writes it out but cannot set it when reading.
        /// </summary>
        [JsonProperty("isSpecial")]
        public bool IsSpecial => Id < 0;

        [JsonProperty("beginGroup")]
        public bool BeginGroup { get; set; }
    }
}
