namespace SquareHeroes.PostProcess
{
    /// <summary>
    /// We have a number of distortions we can apply to specific sprites within the visible drawing.
    /// </summary>
    public enum DistortSpriteType
    {
        /// <summary>
        /// Warp is 0, so a default distortion type is Warp.
        /// </summary>
        Warp,
        Spiral,
        Ring
    }
}
