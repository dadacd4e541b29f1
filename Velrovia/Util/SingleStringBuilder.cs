using System.Text;

namespace Velrovia.Util
{
    /// <summary>
    /// One shared StringBuilder, emptied on each acquire; what it holds is only good until the
    /// next AcquireBuilder call.
    /// </summary>
    public static class SingleStringBuilder
    {
        private static readonly StringBuilder builder = new StringBuilder();

        public static StringBuilder AcquireBuilder()
        {
            builder.Clear();
            return builder;
        }
    }
}
