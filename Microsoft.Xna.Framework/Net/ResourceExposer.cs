using System;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Resources;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// A utility class to workaround having to copy and paste the OSS .RESX file
    /// </summary>
    public static class ResourceExposer
    {
        /// <summary>
        /// Gets the string of the specified ResourceString.
        /// </summary>
        /// <param name="key">The key to the resource string.</param>
        public static string GetString (ResourceString key)
        {
            // Only these three keys are mapped; any other key throws ArgumentException.
            switch (key)
            {
                case ResourceString.NetworkDown:
                    return Microsoft.Xna.Framework.Resources.Strings.NetworkDown;
                case ResourceString.ServerDisconnected:
                    return Microsoft.Xna.Framework.Resources.Strings.GuideNotify_ServerDisconnected;
                case ResourceString.FailedToConnect:
                    return Microsoft.Xna.Framework.Resources.Strings.GuideMessage_FailedToConnect;
                default:
                    throw new ArgumentException(key.ToString());
            }
        }
    }
}
