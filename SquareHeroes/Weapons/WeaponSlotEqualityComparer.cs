/*
 * Compares weapon slots by plain equality through one shared comparer, created on first access,
 * for hashed collections keyed by slot.
 */
using System.Collections.Generic;

namespace SquareHeroes.Weapons
{
    public class WeaponSlotEqualityComparer : IEqualityComparer<WeaponSlot>
    {
        public static WeaponSlotEqualityComparer Instance
        {
            get
            {
                if (s_instance == null) { s_instance = new WeaponSlotEqualityComparer(); }
                return s_instance;
            }
        }

        public bool Equals(WeaponSlot x, WeaponSlot y)
        {
            return x == y;
        }

        public int GetHashCode(WeaponSlot obj)
        {
            // The hash is the slot's value narrowed to a byte, so equal slots always hash alike.
            return (byte)obj;
        }

        private static WeaponSlotEqualityComparer s_instance = null;
    }
}
