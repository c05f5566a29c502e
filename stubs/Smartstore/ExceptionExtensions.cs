// Stand-in for the host platform (Smartstore): exception extension methods.
using System.Text;

namespace Smartstore
{
    public static class ExceptionExtensions
    {
        /// <summary>Joins the messages of the exception and all its inner exceptions.</summary>
        public static string ToAllMessages(this Exception exception, bool includeStackTrace = false)
        {
            if (exception == null)
                return null;

            var sb = new StringBuilder();
            for (var ex = exception; ex != null; ex = ex.InnerException)
            {
                if (sb.Length > 0)
                    sb.Append(" * ");
                sb.Append(ex.Message);
                if (includeStackTrace && ex.StackTrace != null)
                    sb.AppendLine().AppendLine(ex.StackTrace);
            }
            return sb.ToString();
        }
    }
}
