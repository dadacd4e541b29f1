/*
 * Editable data pairing a pickup type with its active-instance cap, which defaults to five.
 */
using Velrovia;
using Velrovia.Entities;
using Velrovia.Util.ComponentModel;

namespace SquareHeroes.Entities
{
    public class PickupsInLevel : EditableFieldsType
    {
        public PickupType PickupType;
        public int MaxActiveInstances = 5;
    }
}
