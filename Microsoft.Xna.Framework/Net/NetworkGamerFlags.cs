/*
 * Byte-sized bit flags for a network gamer, one bit per state, so several can be set together.
 */
using System;

namespace Microsoft.Xna.Framework.Net
{
    [Flags]
    enum NetworkGamerFlags : byte
    {
        None = 0,
        IsGuest = 1,
        IsHost = 2,
        IsReady = 4,
        IsHidden = 8,
    }
}
