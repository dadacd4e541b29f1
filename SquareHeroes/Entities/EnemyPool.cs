/*
 * Editable data grouping enemy instance entries under a pool name, with an optional list of game
 * modes that content may omit.
 */
using System.Collections.Generic;
using Velrovia;
using Velrovia.Entities;
using Velrovia.Util.ComponentModel;
using Microsoft.Xna.Framework.Content;

namespace SquareHeroes.Entities
{
    public class EnemyPool : EditableFieldsType, IEditableObject
    {
        public string PoolName;

        [ContentSerializer(Optional = true)]
        public List<GameMode> OnlyForModes;

        public List<EnemyInstances> EnemyTypes;

        [ContentSerializerIgnore]
        public string ViewModelClass { get; protected set; }
    }
}
