/*
 * Base for editable level objectives; each subclass decides completion by inspecting the
 * ObjectiveManager passed to CheckIfComplete.
 */
namespace SquareHeroes.Entities
{
    using Velrovia.Entities;
    using Microsoft.Xna.Framework.Content;

    public abstract class ObjectiveBase : IEditableObject
    {
        [ContentSerializerIgnore]
        public string ViewModelClass { get; protected set; }

        public abstract bool CheckIfComplete(ObjectiveManager objectiveManager);
    }
}
