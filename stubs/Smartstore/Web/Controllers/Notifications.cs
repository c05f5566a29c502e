// Stand-in for the host platform (Smartstore): the notifier behind NotifySuccess/NotifyError, read back by the layouts.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;

namespace Smartstore.Web.Controllers
{
    public record NotifyEntry(string Type, string Message);

    public static class Notifications
    {
        public const string Success = "success";
        public const string Error = "error";
        public const string Info = "info";
        public const string Warning = "warning";

        private const string Prefix = "standin.notify.";
        private const string ItemsKey = "standin.notify";

        public static void Add(HttpContext httpContext, ITempDataDictionary tempData, string type, string message, bool durable)
        {
            if (string.IsNullOrEmpty(message))
                return;

            if (durable && tempData != null)
            {
                // TempData keeps simple types only: one string per type, entries separated by a NUL char.
                var key = Prefix + type;
                var existing = tempData.Peek(key) as string;
                tempData[key] = string.IsNullOrEmpty(existing) ? message : existing + "\0" + message;
            }
            else
            {
                if (httpContext.Items[ItemsKey] is not List<NotifyEntry> list)
                    httpContext.Items[ItemsKey] = list = new List<NotifyEntry>();
                list.Add(new NotifyEntry(type, message));
            }
        }

        /// <summary>Takes (and so clears) every pending message for the current request.</summary>
        public static IReadOnlyList<NotifyEntry> Consume(ViewContext viewContext)
        {
            var result = new List<NotifyEntry>();
            foreach (var type in new[] { Error, Warning, Success, Info })
            {
                if (viewContext.TempData?[Prefix + type] is string joined && joined.Length > 0)
                    result.AddRange(joined.Split('\0').Select(m => new NotifyEntry(type, m)));
            }
            if (viewContext.HttpContext.Items[ItemsKey] is List<NotifyEntry> list)
            {
                result.AddRange(list);
                list.Clear();
            }
            return result;
        }
    }
}
