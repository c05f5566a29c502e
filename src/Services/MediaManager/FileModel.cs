/*
 * JSON shapes for editing media file metadata: FileModel carries the ids it applies to plus title,
 * alt text, comment, tags and per-language entries, all under the camelCase names set by
 * Newtonsoft JsonProperty.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace QUALARA.EasyCreator.Services.MediaManager
{
    public class FileTagModel
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    public class FileLocalizedModel
    {
        [JsonProperty("languageId")]
        public int LanguageId { get; set; }

        [JsonProperty("languageName")]
        public string LanguageName { get; set; }

        [JsonProperty("flagUrl")]
        public string FlagUrl { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("alt")]
        public string Alt { get; set; }
    }

    public class FileModel
    {
        /// <summary>
        /// An array, so one model can address several files at once.
        /// </summary>
        [JsonProperty("ids")]
        public int[] Ids { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("alt")]
        public string Alt { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }

        /// <summary>
        /// Tags arrive in two forms: SelectedTags as plain names, Tags as id and name pairs.
        /// </summary>
        [JsonProperty("selectedTags")]
        public List<string> SelectedTags { get; set; }

        [JsonProperty("tags")]
        public List<FileTagModel> Tags { get; set; }

        [JsonProperty("locales")]
        public List<FileLocalizedModel> Locales { get; set; }
    }
}
