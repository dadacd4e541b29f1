// Stand-in for the FalconUDP library's FalconPoolSizes, written from its callers in the game's network layer.
namespace FalconUDP
{
    /// <summary>How many objects a FalconPeer pools up front.</summary>
    public class FalconPoolSizes
    {
        public static readonly FalconPoolSizes Default = new FalconPoolSizes { InitialNumPacketsToPool = 32 };

        internal int InitialNumPacketsToPool;
    }
}
