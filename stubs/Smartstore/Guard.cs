// Stand-in for the host platform (Smartstore): argument guard helpers.
namespace Smartstore
{
    public static class Guard
    {
        public static void NotNull(object value, string paramName)
        {
            if (value == null)
                throw new ArgumentNullException(paramName);
        }

        public static void NotEmpty(string value, string paramName)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("Value must not be empty.", paramName);
        }
    }
}
