using Velrovia.Graphics ;

namespace SquareHeroes.PostProcess
{
    /// <summary>
    /// The draw groups particles are put in for the level's render states.
    /// </summary>
    public static class DistortionRenderer
    {
        public enum DrawLayerModifier
        {
            // Smoke is blended over the world by its alpha.
            Smoke = RenderGroup.World,

            // Fire adds its light in the glow pass.
            Fire  = RenderGroup.Glow
        }
    }
}
