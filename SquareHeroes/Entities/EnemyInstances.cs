/*
 * Editable data entry naming an enemy template and a cap on its active instances, which defaults
 * to five.
 */
using Velrovia;
using Velrovia.Entities;
using Velrovia.Util.ComponentModel;
using Microsoft.Xna.Framework.Content;

namespace SquareHeroes.Entities
{
    public class EnemyInstances : EditableFieldsType, IEditableObject
    {
        public string TemplateName;
        public int MaxActiveInstances = 5;

        [ContentSerializerIgnore]
        public string ViewModelClass { get; protected set; }

    }
}
