// Stand-in for the host platform (Smartstore): string extension methods.
namespace Smartstore
{
    public static class StringExtensions
    {
        public static string NullEmpty(this string value)
            => string.IsNullOrEmpty(value) ? null : value;

        public static bool HasValue(this string value)
            => !string.IsNullOrWhiteSpace(value);

        public static bool IsEmpty(this string value)
            => string.IsNullOrWhiteSpace(value);

        public static bool EqualsNoCase(this string value, string other)
            => string.Equals(value, other, StringComparison.OrdinalIgnoreCase);

        public static string TrimSafe(this string value)
            => value?.Trim();

        public static string Truncate(this string value, int maxLength, string end = "")
        {
            if (value == null || value.Length <= maxLength)
                return value;

            end ??= string.Empty;
            var keep = Math.Max(0, maxLength - end.Length);
            return value.Substring(0, keep) + end;
        }

        /// <summary>Parses a comma/semicolon/space separated list of integers; invalid parts are skipped.</summary>
        public static int[] ToIntArray(this string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return Array.Empty<int>();

            return value
                .Split(new[] { ',', ';', ' ', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(x => int.TryParse(x, out var i) ? (int?)i : null)
                .Where(x => x.HasValue)
                .Select(x => x.Value)
                .ToArray();
        }
    }
}
