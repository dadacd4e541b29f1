/*
 * A level objective that is met once the objective manager's collected-artifact total reaches
 * ArtifactsRequired, which defaults to one.
 */
namespace SquareHeroes.Entities
{
    using Velrovia;
    using Velrovia.Util;
    using Velrovia.Entities;
    using Velrovia.Graphics;
    using Velrovia.Diagnostics;

    public class CollectArtifactsObjective : ObjectiveBase
    {
        public int ArtifactsRequired = 1;

        public override bool CheckIfComplete(ObjectiveManager objectiveManager)
        {
            return objectiveManager.ArtifactsCollected >= this.ArtifactsRequired;
        }
    }
}
