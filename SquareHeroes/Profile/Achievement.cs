/*
 * Describes one achievement: its key, the event that triggers a check, a completion predicate over
 * a player and two PlayerStats values, a graphic and a Steam key. Name and Description are looked
 * up from game resources on each read.
 */
using Velrovia.Entities ;
using System ;
using System.Text ;
using SquareHeroes ;
using SquareHeroes.Entities ;

namespace SquareHeroes.Profile
{
    public class Achievement
    {
        public string       Name
        {
            get { return SquareHeroesGame.Instance.Resources.GetString( nameKey ) ; }
        }

        public string       Description
        {
            get { return SquareHeroesGame.Instance.Resources.GetString( descKey ) ; }
        }


        public AchievementKey   Key ;
        public AchievementEvent Event ;
        public Func< Player, PlayerStats, PlayerStats, bool > IsCompleteChecker ;

        public string           Graphic ;
        public string           SteamKey ;


        string  stringKey ;
        string  nameKey ;
        string  descKey ;

        public string StringKey
        {
            get { return stringKey ; }
            set
            {
                // Example: StringKey "Speedy" gives the keys "Achievement_Speedy_Name" and
                // "Achievement_Speedy_Desc".
                stringKey = value ;
                nameKey = string.Format( "Achievement_{0}_Name", stringKey ) ;
                descKey = string.Format( "Achievement_{0}_Desc", stringKey ) ;
            }
        }
    }
}
