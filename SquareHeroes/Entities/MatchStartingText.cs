/*
 * Runs an on-screen pre-match countdown and fires a start action exactly once when it reaches
 * zero. Show arms the countdown with a callback and an optional elapsed offset. Each Update then
 * subtracts frame time and calls UpdateText, which rewrites the text only when the whole-second
 * value changes. At zero it shows the fight message, or nothing under time-win rules, records
 * which players were active, and runs the callback. On the next negative second it deactivates
 * itself.
 */
using System;
using Velrovia;
using Velrovia.UI;
using Microsoft.Xna.Framework;
using Velrovia.Util;
using Velrovia.Entities;
using SquareHeroes.Entities;

namespace SquareHeroes.Entities
{
	/// <summary>
	/// Text that says "match starting in ...
	/// </summary>
    class MatchStartingText : Text
    {
        public const float DURATION                      = 5f;
        const string      STARTING_IN_5                  = "Match starting in 5...";
        const string      STARTING_IN_4                  = "Match starting in 4...";
        const string      STARTING_IN_3                  = "Match starting in 3...";
        const string      STARTING_IN_2                  = "Match starting in 2...";
        const string      STARTING_IN_1                  = "Match starting in 1...";
        const string      STARTING_IN_0                  = "Fight!";
        
        /// <summary>
        /// Starts at DURATION minus any elapsed offset and keeps falling below zero; UpdateText
        /// reads that negative range as the signal to hide.
        /// </summary>
        float timeRemaining;
        Action onTimeUpCallback;
        /// <summary>
        /// Holds the whole second last shown. Show sets it to int.MaxValue so the first UpdateText
        /// always sees a change and writes text.
        /// </summary>
        int secondsRemainingLast;

        public float SecondsEllapsed
        {
            get { return (DURATION - timeRemaining); }
        }
        public float SecondsRemaining
        {
            get { return timeRemaining; }
        }

        void UpdateText ()
        {
            // Floor turns negative time into -1, which serves as the end signal below once the
            // start callback has run; until then it counts as 0. For example, 0.99 becomes 0
            // ("Fight!") and -0.01 becomes -1 (hide).
            int secondsRemaining = Math.Max(-1, (int)Math.Floor(timeRemaining));
            // While the callback is still pending, negative time is held at 0. This way the fight
            // step and callback still run even if one long frame jumps straight past zero.
            if (secondsRemaining < 0 && onTimeUpCallback != null)
                secondsRemaining = 0;
            if (secondsRemaining != secondsRemainingLast)
            {
                secondsRemainingLast = secondsRemaining;

                if (secondsRemaining == -1)
                {
                    Deactivate();
                    return;
                }

                switch (secondsRemaining)
                {
                    case 0:
                        if (GameStatus.Instance.IsTimeWinCondition)
                            TextValue = "";
                        else
                            TextValue = SquareHeroes.Resources.Strings.InGame_CountdownFight;

                        if (onTimeUpCallback != null)
                        {
                            LevelScreen level = SquareHeroesGame.Instance.CurrentLevel;
                            if (level != null)
                            {
                                foreach (Player player in level.AllPlayers)
                                {
                                    // Records for each player whether they were activated at the
                                    // moment the round began.
                                    player.StartedWhenRoundStarted = player.IsActivated;
                                }
                            }

                            onTimeUpCallback();
                            // Clearing the callback makes it one-shot; the next UpdateText with
                            // negative time then yields -1 and deactivates the text.
                            onTimeUpCallback = null;
                        }
                        return;
                    default:
                        ClearBuilder();
                        // The format receives the whole second, e.g. 3.4 seconds remaining shows
                        // 3.
                        builder.AppendFormatNoGarbage(SquareHeroes.Resources.Strings.InGame_Coundown, secondsRemaining);
                        break;
                }
            }
        }

        internal static MatchStartingText CreateInstance (Velrovia.GameScreen parentScreen, string fontName)
        {
            MatchStartingText text = (MatchStartingText)parentScreen.AddText (fontName, STARTING_IN_5, Color.White, new Vector2(.05f), new Vector2(-.45f, -.48f), new Vector2(.9f, .2f), HorizontalAlignment.Center, true, false, typeof(SquareHeroes.Entities.MatchStartingText).FullName + ", SquareHeroesTypes"); 

            return text;
        }

        public void Show(Action onTimeUp, float secondsAlreadyEllapsed = 0f)
        {
            onTimeUpCallback = onTimeUp;
            // For example, an elapsed offset of 1.5 gives 3.5 seconds, so the first text shown
            // counts from 3.
            timeRemaining = DURATION - secondsAlreadyEllapsed;
            secondsRemainingLast = int.MaxValue;
            UpdateText ();
            IsVisible = true;

            if (!IsActivated)
            {
                Activate();
            }
        }

        public override void Update(float dt)
        {
            base.Update (dt);

            timeRemaining -= dt;
            UpdateText ();
        }
    }
}
