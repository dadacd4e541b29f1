/*
 * Callback signature delivering a chat message with a hue byte, gamer tag and timestamp.
 */
using System;

namespace Microsoft.Xna.Framework.Net
{
    public delegate void ChatMessageCallback(byte hue, string gamerTag, string message, DateTime time);
}
