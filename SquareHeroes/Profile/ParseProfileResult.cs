namespace SquareHeroes.Profile
{
    /// <summary>
    /// Represents the result of trying to parse an XML player profile file.
    /// </summary>
    public enum ParseProfileResult
    {
        /// <summary>
        /// An old build of the game is trying to read a profile of a newer version.
        /// </summary>
        FailedProfileForNewerVersion,

        /// <summary>
        /// The profile is damaged and can't be read.
        /// </summary>
        FailedCorrupted,

        /// <summary>
        /// Everything went ok, hurray.
        /// </summary>
        Success
    }
}
