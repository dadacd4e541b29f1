/*
 * Keeps a float ammunition amount that is clamped between zero and Maximum, and lets it be read or
 * set either in units or as a fraction of Maximum.
 */
namespace SquareHeroes.Weapons
{
    public class Ammo
    {
        private float amount;
        public float Maximum = 90;

        public float Amount
        {
            get
            {
                return amount;
            }

            set
            {
                // Clamps into the range zero to Maximum, so with Maximum 90, setting 120 stores 90
                // and setting -5 stores 0.
                amount = System.Math.Max(0, System.Math.Min(value, Maximum));
            }
        }

        public float AmountAsRatio
        {
            get
            {
                return amount / Maximum;
            }
            set
            {
                Amount = value * Maximum;
            }
        }

        public void AddPercentage(float percent)
        {
            float add = Maximum * percent;
            Amount = Amount + add;
        }

        public void Fill()
        {
            amount = Maximum;
        }
    }
}
