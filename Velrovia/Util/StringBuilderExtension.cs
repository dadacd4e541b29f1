using System.Text;

namespace Velrovia.Util
{
    public static class StringBuilderExtension
    {
        /// <summary>
        /// Appends format with each {0} replaced by value ("{{" and "}}" give braces), without
        /// making a string on the way, so it can run every frame.
        /// </summary>
        public static void AppendFormatNoGarbage(this StringBuilder sb, string format, int value)
        {
            for (int i = 0; i < format.Length; i++)
            {
                char c = format[i];
                if ((c == '{' || c == '}') && i + 1 < format.Length && format[i + 1] == c)
                {
                    sb.Append(c);
                    i++;
                }
                else if (c == '{' && i + 2 < format.Length && format[i + 1] == '0' && format[i + 2] == '}')
                {
                    sb.Append(value);
                    i += 2;
                }
                else
                {
                    sb.Append(c);
                }
            }
        }
    }
}
