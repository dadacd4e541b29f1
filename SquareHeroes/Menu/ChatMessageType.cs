namespace SquareHeroes.Menu
{
    /// <summary>
    /// Kinds of canned chat messages a player can send.
    /// </summary>
    internal enum ChatMessageType
    {
        /// <summary>
        /// Values run 0 to 3 in declaration order; reordering renumbers them.
        /// </summary>
        Greetings,
        Angry,
        Revenge,
        Victory
    }
}
