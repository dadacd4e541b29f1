using System;
using System.Text;

namespace Velrovia.Util
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The message of the exception followed by those of its inner exceptions.
        /// </summary>
        public static string GetFullMessage(this Exception e)
        {
            StringBuilder sb = new StringBuilder(e.Message);
            for (Exception inner = e.InnerException; inner != null; inner = inner.InnerException)
            {
                sb.Append(" ---> ").Append(inner.Message);
            }
            return sb.ToString();
        }
    }
}
