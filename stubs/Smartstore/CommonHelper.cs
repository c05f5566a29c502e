// Stand-in for the host platform (Smartstore): common helper functions.
using System.Text;

namespace Smartstore
{
    public static class CommonHelper
    {
        /// <summary>Returns a string of <paramref name="length"/> random decimal digits.</summary>
        public static string GenerateRandomDigitCode(int length)
        {
            var sb = new StringBuilder(length);
            for (var i = 0; i < length; i++)
                sb.Append((char)('0' + Random.Shared.Next(0, 10)));
            return sb.ToString();
        }

        /// <summary>Returns a random integer between min and max (both inclusive).</summary>
        public static int GenerateRandomInteger(int min = 0, int max = int.MaxValue)
        {
            if (max <= min)
                return min;
            return (int)Random.Shared.NextInt64(min, (long)max + 1);
        }
    }
}
