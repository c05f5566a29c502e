/*
 * Result shapes for media operations sent as JSON: MediaOperationResultModel gathers the operation
 * name, an optional overall exception, extra data, per-file errors and duplicate infos, and
 * derives its message and success flag from them.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Smartstore;
using Smartstore.Core.Content.Media;

namespace QUALARA.EasyCreator.Services.MediaManager
{
    public class MediaOperationError
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("entryType")]
        public string EntryType { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        /// <summary>
        /// Derived from Exception, which is not serialized itself; null when no exception is set.
        /// </summary>
        [JsonProperty("message")]
        public string Message => Exception?.Message;

        [JsonProperty("exceptionType")]
        public string ExceptionType => Exception?.GetType().Name;

        [JsonIgnore]
        public Exception Exception { get; set; }
    }

    public class MediaOperationResultModel
    {
        [JsonProperty("operation")]
        public string Operation { get; set; }

        [JsonProperty("message")]
        public string Message => Exception?.ToAllMessages(false);

        [JsonProperty("exceptionType")]
        public string ExceptionType => Exception?.GetType().Name;

        [JsonIgnore]
        public Exception Exception { get; set; }

        [JsonProperty("data")]
        public IDictionary<object, object> Data { get; set; } = new Dictionary<object, object>();

        /// <summary>
        /// Get-only but pre-initialized, so errors are added in place instead of by assigning a new
        /// dictionary.
        /// </summary>
        [JsonProperty("errors")]
        public Dictionary<int, MediaOperationError> Errors { get; } = new Dictionary<int, MediaOperationError>();

        [JsonProperty("dupes")]
        public IList<DuplicateFileInfo> DupeFiles { get; set; } = new List<DuplicateFileInfo>();

        /// <summary>
        /// Keyed by file id, so a second error for the same file replaces the first.
        /// </summary>
        public void AddFileError(MediaFileInfo file, Exception exception)
        {
            Errors[file.Id] = new MediaOperationError
            {
                Exception = exception,
                EntryType = "file",
                Id = file.Id,
                Name = file.Name,
                Path = file.Path,
            };
        }

        [JsonProperty("success")]
        public bool Success
        {
            get
            {
                if (Exception != null)
                {
                    return false;
                }

                // Example: any overall Exception gives false. With none, zero errors gives true,
                // two errors with empty Data give false, and two errors with one Data entry give
                // true.
                return Errors.Count == 0 || Data.Count > 0;
            }
        }
    }
}
