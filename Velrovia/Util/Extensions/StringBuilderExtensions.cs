using System.Text;

namespace Velrovia.Util.Extensions
{
    public static class StringBuilderExtensions
    {
        /// <summary>
        /// Compares the builder's text with a string without making a string of it.
        /// </summary>
        public static bool EqualsString(this StringBuilder sb, string s, bool ignoreCase)
        {
            if (sb.Length != s.Length)
                return false;

            for (int i = 0; i < s.Length; i++)
            {
                char a = sb[i];
                char b = s[i];
                if (ignoreCase)
                {
                    a = char.ToUpperInvariant(a);
                    b = char.ToUpperInvariant(b);
                }
                if (a != b)
                    return false;
            }
            return true;
        }
    }
}
