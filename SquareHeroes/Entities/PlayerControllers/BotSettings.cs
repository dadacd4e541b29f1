/*
 * Turns five personality weights into derived thresholds and delays, and keeps one shared preset
 * per skill level plus a separate tournament preset. Each derived property is recomputed from the
 * current fields on every read, so a field change takes effect at once.
 */
namespace SquareHeroes.Entities.PlayerControllers
{
    public class BotSettings
    {
        public float Accuracy = 0.5f;   // how accurately the bot aims at a target
        public float Aggressive = 0.5f; // how often the bot focuses on killing players, destroying enemies
        public float Cautious = 0.5f;   // avoid low health, avoid getting stuck
        public float ReactionSpeed = 0.5f; // how quickly you start attacking a new target, changing weapons, etc
        public float Vengeful = 0.5f;   // how likely to attack the player who last hurt you

        /// <summary>
        /// Rises linearly with Cautious, from 0.1 at 0 to 0.4 at 1; the newbie preset's 0.6 gives
        /// 0.28.
        /// </summary>
        public float LowHPRatio
        {
            get { return 0.1f + 0.3f * Cautious; }
        }

        /// <summary>
        /// This and LookForAmmoChance are both 1 - Aggressive, widened to double; Aggressive 0.9
        /// gives 0.1.
        /// </summary>
        public double LookForHealthChance
        {
            get { return (1.0f - Aggressive); }
        }

        public double LookForAmmoChance
        {
            get { return (1.0f - Aggressive); }
        }

        public float LowAmmoRatio
        {
            get { return 0.1f; }
        }

        /// <summary>
        /// Falls from 2.5 at ReactionSpeed 0 to 1.0 at 1, and stays above the melee and standard
        /// delays across that range; 0.9 gives 1.15.
        /// </summary>
        public float AttackDelayExplosive
        {
            get { return 2.5f - (1.5f * ReactionSpeed); }
        }

        public float AttackDelayMelee
        {
            get { return (1.0f - ReactionSpeed) * 1.0f; }
        }

        public float AttackDelayStandard
        {
            get { return (1.0f - ReactionSpeed) * 1.0f; }
        }

        /// <summary>
        /// 1.5 at ReactionSpeed 0, 0.2 at 1, so it stays at or above 0.2 while ReactionSpeed is at
        /// most 1.
        /// </summary>
        public float AttackDelayTargetChange
        {
            get { return 1.5f - (ReactionSpeed) * 1.3f; }
        }

        public float AttackDelayWeaponChange
        {
            get { return 1.0f - ReactionSpeed * 0.99f; }
        }

        /// <summary>
        /// Casts the enum to an index into the five-entry s_settings, so only values 0 to 4 work
        /// and others throw IndexOutOfRangeException. The shared instance is returned, so changing
        /// its fields changes it for every caller.
        /// </summary>
        public static BotSettings FromSkill(BotSkill skill)
        {
            return s_settings[(int)skill];
        }

        /// <summary>
        /// Not in s_settings, so FromSkill never returns it.
        /// </summary>
        static public BotSettings BotSettingsTournamentKing = new BotSettings
        {
                    Accuracy = 0.95f,
                    Aggressive = 0.9f,
                    ReactionSpeed = 0.85f,
                    Vengeful = 1.0f,
                    Cautious = 0.2f,
        };

        /// <summary>
        /// Each entry's position must equal its skill's integer value.
        /// </summary>
        static BotSettings[] s_settings = new BotSettings[]
        {
            new BotSettings // newbie
            {
                Accuracy = 0.1f,
                Aggressive = 0.1f,
                ReactionSpeed = 0.1f,
                Vengeful = 0.1f,
                Cautious = 0.6f,
            },

            new BotSettings // normal
            {
                Accuracy = 0.4f,
                Aggressive = 0.2f,
                ReactionSpeed = 0.3f,
                Vengeful = 0.2f,
                Cautious = 0.5f,
            },

            new BotSettings // balanced
            {
                Accuracy = 0.5f,
                Aggressive = 0.5f,
                ReactionSpeed = 0.5f,
                Vengeful = 0.5f,
                Cautious = 0.4f,
            },

            new BotSettings // hard
            {
                Accuracy = 0.8f,
                Aggressive = 0.7f,
                ReactionSpeed = 0.7f,
                Vengeful = 0.7f,
                Cautious = 0.3f,
            },

            new BotSettings // extreme
            {
                Accuracy = 1.0f,
                Aggressive = 0.9f,
                ReactionSpeed = 0.9f,
                Vengeful = 1.0f,
                Cautious = 0.2f,
            }
        };
    }
}
