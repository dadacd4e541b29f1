/*
 * Gathers per-profile unlock events raised during play (level-ups, round wins and hat-granting
 * achievements) into pooled PlayerUnlocks records, then plays them back one profile at a time as
 * animated cards when the screen is activated. The static PlayerProfile events and
 * OnAchievementComplete feed pendingUnlocks through GetPlayerUnlocks. OnActivate calls
 * ProcessNextPlayerUnlocks, which slides the frame in and schedules ProcessCurrentPlayerUnlocks.
 * Each card shown by SlideCardInOut ends its slide-out by calling ProcessCurrentPlayerUnlocks
 * again, so playback moves forward through animation callbacks and delayed pending commands rather
 * than a loop. When a profile's queues run dry its record returns to the pool and the next profile
 * follows; Reset empties everything and stops every animator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velrovia;
using Velrovia.Entities;
using Velrovia.UI;
using Velrovia.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SquareHeroes;
using SquareHeroes.Entities;
using SquareHeroes.Profile;
using SquareHeroes.Weapons;

namespace SquareHeroes.Menu
{
    public class UnlocksScreen : GameScreen
    {
        /// <summary>
        /// Timings used by the animators and the delayed commands; a card stays up for
        /// CARD_SLIDE_IN_DURATION + UNLOCK_WAIT_DURATION = 0.75 + 1.75 = 2.5 before its slide-out
        /// starts.
        /// </summary>
        private const float FRAME_SLIDE_INOUT_DURATION = .75f;
        private const float CARD_SLIDE_IN_DURATION = .75f;
        private const float UNLOCK_WAIT_DURATION = 1.75f;
        private const float CARD_SLIDE_OUT_DURATION = .45f;
        private const float CARD_POP_IN_DURATION = .2f;

        /// <summary>
        /// Target scale of the pop-in animators, 10% larger than normal.
        /// </summary>
        private readonly Vector2 CARD_POP_SCALE = new Vector2(1.1f);

        private Image frame;
        private GamerCard gamerCard;
        private Image cardBack;
        private Image cardAchievement;
        private Image cardLevelUp;
        private Image cardNewHat;
        private Image cardNewWeapon;
        private Image cardTeamWin;
        private Image cardWin;
        private Image newItem;
        private Text message;
        private UIClip explosion;

        /// <summary>
        /// Layout size of newItem, read once in Initialize and passed as the base size to the
        /// PlayerSheet sizing calls for each hat or weapon shown.
        /// </summary>
        private Vector2 newItemDefaultSize;
        /// <summary>
        /// Text fade state; Update lowers textAlpha while isTextFadingOut is set.
        /// </summary>
        private float textAlpha = 1.0f;
        private bool isTextFadingOut;

        /// <summary>
        /// Animators for the frame and for each child of the gamer card, started together so they
        /// move as one.
        /// </summary>
        private List<UIEntityAnimator> frameAnims = new List<UIEntityAnimator>();
        /// <summary>
        /// Sound key played when a card finishes sliding in, looked up by the card passed to
        /// SlideCardInOut.
        /// </summary>
        private Dictionary<Image, string> cardSounds = new Dictionary<Image, string>();
        /// <summary>
        /// Pop-in and slide-out animators keyed by the card Image they move, so SlideCardInOut can
        /// reuse one code path for every card type.
        /// </summary>
        private Dictionary<Image, UIEntityAnimator> cardPopInAnims = new Dictionary<Image, UIEntityAnimator>();
        private Dictionary<Image, UIEntityAnimator> cardSlideOutAnims = new Dictionary<Image, UIEntityAnimator>();
        private UIEntityAnimator cardBackAnim;

        /// <summary>
        /// One record per profile still waiting to be shown; the record being played back is taken
        /// out of this dictionary and held in currentPlayerUnlocks.
        /// </summary>
        private Dictionary<PlayerProfile, PlayerUnlocks> pendingUnlocks = new Dictionary<PlayerProfile, PlayerUnlocks>();
        private PlayerUnlocks currentPlayerUnlocks;
        /// <summary>
        /// Pool of reusable records: GetPlayerUnlocks fetches from it, and finished or reset
        /// records are inserted back.
        /// </summary>
        private CacheQueue<PlayerUnlocks> playerUnlocksCache = new CacheQueue<PlayerUnlocks>(4, () => { return new PlayerUnlocks(); });

        /// <summary>
        /// Counts only waiting profiles, not the one currently on screen.
        /// </summary>
        public bool HasPendingUnlocks { get { return pendingUnlocks.Count > 0; } }

        /// <summary>
        /// Draw and update pass through to screens beneath this one, but input does not.
        /// </summary>
        public UnlocksScreen()
        {
            PassDraw = true;
            PassUpdate = true;
            PassInput = false;
        }

        /// <summary>
        /// The event handlers are subscribed here, so unlocks are recorded only after Initialize
        /// has run.
        /// </summary>
        public override void Initialize(VelroviaGame game)
        {
            base.Initialize(game);

            PlayerProfile.OnLevelUp += OnLevelUp;
            PlayerProfile.OnWinRound += OnWinRound;

            // Setup ui objects.
            frame = GetEntity<Image>("frame");
            gamerCard = GetEntity<GamerCard>("gamerCard");
            cardBack = GetEntity<Image>("cardBack");
            cardAchievement = GetEntity<Image>("cardAchievement");
            cardLevelUp = GetEntity<Image>("cardLevelUp");
            cardNewHat = GetEntity<Image>("cardNewHat");
            cardNewWeapon = GetEntity<Image>("cardNewWeapon");
            cardTeamWin = GetEntity<Image>("cardTeamWin");
            cardWin = GetEntity<Image>("cardWin");
            newItem = GetEntity<Image>("newItem");
            message = GetEntity<Text>("txtMessage");
            explosion = GetEntity<UIClip>("explosion");

            // Read before the animators are created, since UpdateNewItemGraphic later changes only
            // the animators' base settings.
            newItemDefaultSize = newItem.Settings.Size;

            // The entity lookups above must come first, because both methods read sizes from frame
            // and cardBack.
            CreateFrameAnimators();
            CreateCardAnimators();
        }

        /// <summary>
        /// Returns the profile's existing record, or fetches a pooled one, binds it to the profile
        /// and stores it, so every event for the same profile during a round collects in one
        /// record.
        /// </summary>
        private PlayerUnlocks GetPlayerUnlocks(PlayerProfile profile)
        {
            PlayerUnlocks unlocks = null;
            if(!pendingUnlocks.TryGetValue(profile, out unlocks))
            {
                unlocks = playerUnlocksCache.Fetch();
                unlocks.Profile = profile;
                pendingUnlocks[profile] = unlocks;
            }

            return unlocks;
        }

        /// <summary>
        /// Level-ups are queued in order; ProcessNextPlayerUnlocks peeks at the first one to show
        /// the level and XP from before any of them.
        /// </summary>
        private void OnLevelUp(Player player, int prevLevel, int prevXP, int newLevel, int newXP)
        {
            var lu = new PlayerUnlocks.LevelUp(prevLevel, prevXP, newLevel, newXP);
            GetPlayerUnlocks(player.Profile).LevelUps.Enqueue(lu);
        }

        /// <summary>
        /// Only a flag, so several wins for one profile produce a single win card.
        /// </summary>
        private void OnWinRound(Player player)
        {
            GetPlayerUnlocks(player.Profile).IsWin = true;
        }

        /// <summary>
        /// Queues the achievement only when at least one hat unlocks at its key and the profile's
        /// hat unlock status does not already mark that key complete; every other achievement is
        /// ignored here.
        /// </summary>
        internal void OnAchievementComplete(Player player, Achievement achievement)
        {
            bool isHatUnlock = false;
            foreach (HatDef hat in PlayerProfile.Hats)
            {
                if (hat.UnlockAtAchievement == achievement.Key)
                {
                    isHatUnlock = true;
                    break;
                }
            }

            if (isHatUnlock && !player.Profile.HatsUnlockedStatus.GetIsComplete(achievement.Key))
            {
                GetPlayerUnlocks(player.Profile).Achievements.Enqueue(achievement);
            }
        }

        private void CreateFrameAnimators()
        {
            // Half a screen unit plus half the frame height, e.g. a frame 0.4 tall gives 0.5 + 0.2
            // = 0.7.
            var frameOffsetY = .5f + (frame.Settings.Size.Y * .5f);

            frameAnims.Add(new UIEntityAnimator(frame, new Vector2(0.0f, frameOffsetY), Vector2.One, FRAME_SLIDE_INOUT_DURATION, false, true));

            foreach (Entity child in gamerCard.Children)
            {
                frameAnims.Add(new UIEntityAnimator(child as UIEntity, new Vector2(0.0f, frameOffsetY), Vector2.One, FRAME_SLIDE_INOUT_DURATION, false, true));
            }
        }

        private void CreateCardAnimators()
        {
            // Horizontal offset scales by the screen aspect ratio, e.g. aspect 1.6 and card back
            // width 0.3 give 0.8 + 0.15 = 0.95.
            var cardBackOffsetX = .5f * parentGame.ScreenAspectRatio + (cardBack.Settings.Size.X * .5f);

            cardBackAnim = new UIEntityAnimator(cardBack, new Vector2(cardBackOffsetX, 0.0f), Vector2.One, CARD_SLIDE_IN_DURATION * 1.0f, false, true);

            cardSounds[cardAchievement] = "Achievement";
            cardSounds[cardLevelUp] = "LevelUp";
            cardSounds[cardNewHat] = "NewHat";
            cardSounds[cardNewWeapon] = "NewWeapon";
            cardSounds[cardTeamWin] = "TeamWin";
            cardSounds[cardWin] = "RoundWin";
            cardSounds[newItem] = "NewWeapon";

            cardPopInAnims[cardAchievement] = new UIEntityAnimator(cardAchievement, Vector2.Zero, CARD_POP_SCALE, CARD_POP_IN_DURATION, false, true);
            cardPopInAnims[cardLevelUp] = new UIEntityAnimator(cardLevelUp, Vector2.Zero, CARD_POP_SCALE, CARD_POP_IN_DURATION, false, true);
            cardPopInAnims[cardNewHat] = new UIEntityAnimator(cardNewHat, Vector2.Zero, CARD_POP_SCALE, CARD_POP_IN_DURATION, false, true);
            cardPopInAnims[cardNewWeapon] = new UIEntityAnimator(cardNewWeapon, Vector2.Zero, CARD_POP_SCALE, CARD_POP_IN_DURATION, false, true);
            cardPopInAnims[cardTeamWin] = new UIEntityAnimator(cardTeamWin, Vector2.Zero, CARD_POP_SCALE, CARD_POP_IN_DURATION, false, true);
            cardPopInAnims[cardWin] = new UIEntityAnimator(cardWin, Vector2.Zero, CARD_POP_SCALE, CARD_POP_IN_DURATION, false, true);
            cardPopInAnims[newItem] = new UIEntityAnimator(newItem, Vector2.Zero, CARD_POP_SCALE, CARD_POP_IN_DURATION, false, true);

            // Every card's slide-out uses the card back's height, so all cards travel the same
            // distance.
            var cardOffsetY = .5f + (cardBack.Settings.Size.Y * .5f);

            cardSlideOutAnims[cardAchievement] = new UIEntityAnimator(cardAchievement, new Vector2(0.0f, cardOffsetY), Vector2.One, CARD_SLIDE_OUT_DURATION, true, true);
            cardSlideOutAnims[cardLevelUp] = new UIEntityAnimator(cardLevelUp, new Vector2(0.0f, cardOffsetY), Vector2.One, CARD_SLIDE_OUT_DURATION, true, true);
            cardSlideOutAnims[cardNewHat] = new UIEntityAnimator(cardNewHat, new Vector2(0.0f, cardOffsetY), Vector2.One, CARD_SLIDE_OUT_DURATION, true, true);
            cardSlideOutAnims[cardNewWeapon] = new UIEntityAnimator(cardNewWeapon, new Vector2(0.0f, cardOffsetY), Vector2.One, CARD_SLIDE_OUT_DURATION, true, true);
            cardSlideOutAnims[cardTeamWin] = new UIEntityAnimator(cardTeamWin, new Vector2(0.0f, cardOffsetY), Vector2.One, CARD_SLIDE_OUT_DURATION, true, true);
            cardSlideOutAnims[cardWin] = new UIEntityAnimator(cardWin, new Vector2(0.0f, cardOffsetY), Vector2.One, CARD_SLIDE_OUT_DURATION, true, true);
            cardSlideOutAnims[newItem] = new UIEntityAnimator(newItem, new Vector2(0.0f, cardOffsetY), Vector2.One, CARD_SLIDE_OUT_DURATION, true, true);
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            // Hidden before playback starts; if nothing is pending, ProcessNextPlayerUnlocks
            // deactivates the screen at once.
            newItem.IsVisible = false;
            cardBack.IsVisible = false;

            ProcessNextPlayerUnlocks();
        }

        private void TransitionFrameIn()
        {
            // Every frame animator starts in the same direction; TransitionFrameOut passes true
            // instead of false.
            foreach (var anim in frameAnims)
                anim.StartAnimation(false);
        }

        private void TransitionFrameOut()
        {
            foreach (var anim in frameAnims)
                anim.StartAnimation(true);
        }

        /// <summary>
        /// Shows at most one card per call, in this priority: win, hats, weapons, level-ups,
        /// achievements, then finishing the profile. The card's slide-out completion calls back
        /// here. Because a level-up queues the hats and weapons for its new level, two level-ups 4
        /// to 5 and 5 to 6 with a hat at level 5 play as level 5 card, hat card, level 6 card.
        /// </summary>
        private void ProcessCurrentPlayerUnlocks()
        {
            if (currentPlayerUnlocks == null)
                return;

            if (currentPlayerUnlocks.IsWin)
            {
                // Cleared before the card is shown, so the next call moves on to the other queues.
                currentPlayerUnlocks.IsWin = false;
                if (GameStatus.Instance.IsAnyTeamMode)
                {
                    message.TextValue = Resources.Strings.UnlocksScreen_TeamWin;
                    SlideCardInOut(cardTeamWin, false, false, null, null, null);
                }
                else
                {
                    message.TextValue = Resources.Strings.UnlocksScreen_RoundWinner;
                    SlideCardInOut(cardWin, false, false, null, null, null);
                }
            }
            else if (currentPlayerUnlocks.NewHats.Count > 0)
            {
                var hat = currentPlayerUnlocks.NewHats.Dequeue();
                message.TextValue = parentGame.Resources.GetString(hat.Name);
                // Hats are drawn unrotated; melee weapons below are tilted 25 degrees.
                UpdateNewItemGraphic(PlayerSheet.GetGraphicRect(hat.Graphic), PlayerSheet.GetScreenSizeHat(hat.Graphic, newItemDefaultSize), 0.0f);
                SlideCardInOut(cardNewHat, true, false, null, hat, null);
            }
            else if (currentPlayerUnlocks.NewWeapons.Count > 0)
            {
                var ws = currentPlayerUnlocks.NewWeapons.Dequeue();
                message.TextValue = parentGame.Resources.GetString(ws.WeaponName);

                if (ws.WeaponSlot == WeaponSlot.Melee)
                {
                    UpdateNewItemGraphic(PlayerSheet.GetGraphicRect(ws.WeaponGraphicName), PlayerSheet.GetScreenSizeMelee(ws.WeaponGraphicName, newItemDefaultSize), 25.0f);
                }
                else
                {
                    UpdateNewItemGraphic(PlayerSheet.GetGraphicRect(ws.WeaponGraphicName), PlayerSheet.GetScreenSizeWeapon(ws.WeaponGraphicName, newItemDefaultSize), 0.0f);
                }

                SlideCardInOut(cardNewWeapon, true, false, ws, null, null);
            }
            else if (currentPlayerUnlocks.LevelUps.Count > 0)
            {
                var lvlUp = currentPlayerUnlocks.LevelUps.Dequeue();
                // The level-up text is assembled through the Text builder as prefix, space and the
                // new level number.
                message.ClearBuilder();
                message.Append(Resources.Strings.UnlocksScreen_LevelUpPrefix);
                message.Append(" ");
                message.AppendNumber(lvlUp.NewLevel);
                // Passes the level-up so the gamer card jumps to the new level and XP when the
                // card lands, with the explosion played alongside.
                SlideCardInOut(cardLevelUp, false, true, null, null, lvlUp);

                // Queued after the card starts but before it finishes, so these items show right
                // after this level-up and before the next one.
                var newHats = PlayerProfile.Hats.FindAll(h => { return h.UnlockAtLevel == lvlUp.NewLevel; });
                foreach (var h in newHats)
                {
                    currentPlayerUnlocks.NewHats.Enqueue(h);
                }
                var newWeapons = PlayerProfile.Weapons.FindAll(w => { return w.UnlockAtLevel == lvlUp.NewLevel; });
                foreach (var ws in newWeapons)
                {
                    currentPlayerUnlocks.NewWeapons.Enqueue(ws);
                }
            }
            else if (currentPlayerUnlocks.Achievements.Count > 0)
            {
                // An achievement shows no card of its own: it queues every hat that unlocks at its
                // key, then recurses at once, which shows the first of those hats, or moves on
                // when none match.
                var ach = currentPlayerUnlocks.Achievements.Dequeue();

                foreach (HatDef hat in PlayerProfile.Hats)
                {
                    if (hat.UnlockAtAchievement == ach.Key)
                    {
                        currentPlayerUnlocks.NewHats.Enqueue(hat);
                    }
                }

                ProcessCurrentPlayerUnlocks();
            }
            else
            {
                // Every queue is empty and IsWin is false at this point, so only Profile needs
                // clearing before the record is reused.
                playerUnlocksCache.Insert(currentPlayerUnlocks);
                currentPlayerUnlocks.Profile = null;
                currentPlayerUnlocks = null;
                TransitionFrameOut();
                // Waits 0.95, longer than the 0.75 frame slide, before the next profile's frame
                // comes in.
                AddPendingCommand(EntityCommand.CreateFromCache(this, .95f, (cmd) =>
                {
                    ProcessNextPlayerUnlocks();
                }));
            }
        }

        /// <summary>
        /// Rotation is stored in degrees on Settings and in radians on the entity, and the base
        /// settings of both newItem animators are rewritten so pop-in and slide-out use this item's
        /// size and rotation instead of those of the previous item.
        /// </summary>
        private void UpdateNewItemGraphic(Rectangle? sourceRect, Vector2 size, float rot)
        {
            newItem.SourceRect = sourceRect;
            newItem.RotRadians = MathHelper.ToRadians(rot);
            newItem.Settings.Rotation = rot;

            cardPopInAnims[newItem].SettingsOriginal.Size = size;
            cardPopInAnims[newItem].SettingsOriginal.Rotation = rot;

            cardSlideOutAnims[newItem].SettingsOriginal.Size = size;
            cardSlideOutAnims[newItem].SettingsOriginal.Rotation = rot;
        }

        private void ProcessNextPlayerUnlocks()
        {
            if (pendingUnlocks.Count > 0)
            {
                // Takes the first entry the dictionary enumerates; removing it by its Profile
                // works because records are keyed by the same profile in GetPlayerUnlocks.
                currentPlayerUnlocks = pendingUnlocks.ElementAt(0).Value;
                pendingUnlocks.Remove(currentPlayerUnlocks.Profile);
            }

            if (currentPlayerUnlocks != null)
            {
                gamerCard.CurrentProfile = currentPlayerUnlocks.Profile;

                // Shows the level and XP from before the first level-up, so the level-up card can
                // step the gamer card forward.
                if (currentPlayerUnlocks.LevelUps.Count > 0)
                {
                    var lvlUp = currentPlayerUnlocks.LevelUps.Peek();
                    gamerCard.SetLevelAndXP(lvlUp.PrevLevel, lvlUp.PrevXP);
                }

                TransitionFrameIn();
                // The first card waits until the frame has finished sliding in.
                AddPendingCommand(EntityCommand.CreateFromCache(this, FRAME_SLIDE_INOUT_DURATION, (cmd) =>
                {
                    ProcessCurrentPlayerUnlocks();
                }));
            }
            else
            {
                // No waiting profile and nothing current, so playback is over.
                Deactivate();
            }
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();

            Reset();
        }

        /// <summary>
        /// Slides the card back in; when that finishes, it swaps in the real card, pops it in,
        /// plays its sound, updates the gamer card and auto-equips. A pending command started here
        /// triggers the slide-out 2.5 later, and the slide-out's completion hides the card and
        /// advances playback. OnAnimComplete is reassigned on every call because the same animators
        /// are reused for every card.
        /// </summary>
        private void SlideCardInOut(Image card, bool showItem, bool doExplosion, WeaponSettings newWeapon, HatDef newHat, PlayerUnlocks.LevelUp? levelUp)
        {
            cardBackAnim.StartAnimation();
            cardBack.IsVisible = true;
            cardBackAnim.OnAnimComplete = new Action<UIEntityAnimator>(a =>
                {
                    cardBack.IsVisible = false;
                    card.IsVisible = true;
                    message.IsVisible = true;
                    message.Alpha = (byte)255;

                    if (showItem)
                    {
                        newItem.IsVisible = true;
                        cardPopInAnims[newItem].StartAnimation();
                    }

                    if (doExplosion)
                    {
                        explosion.Activate();
                        // The explosion is turned off after the length of its current clip.
                        explosion.Deactivate(explosion.ClipInstance.CurrentAnim.DurationInSeconds);
                    }

                    cardPopInAnims[card].StartAnimation();
                    if (cardSounds.ContainsKey(card))
                    {
                        parentGame.Audio.Play(cardSounds[card]);
                    }

                    if (levelUp.HasValue)
                    {
                        gamerCard.SetLevelAndXP(levelUp.Value.NewLevel, levelUp.Value.NewXP);
                    }

                    // Equip any new weapons and hats if that auto equip option is enabled.
                    if (GameStatus.Instance.Options.AutoEquipNewItems)
                    {
                        if (newHat != null)
                        {
                            gamerCard.SetHat(newHat);
                            if (currentPlayerUnlocks != null && currentPlayerUnlocks.Profile != null)
                            {
                                // The hat is stored as its index in PlayerProfile.Hats, cast to
                                // ushort.
                                currentPlayerUnlocks.Profile.Hat = (ushort)PlayerProfile.Hats.IndexOf(newHat);
                            }
                        }

                        if (newWeapon != null)
                        {
                            if (newWeapon.WeaponSlot == WeaponSlot.Melee)
                            {
                                gamerCard.SetMelee(newWeapon);
                            }
                            else
                            {
                                gamerCard.SetWeapon(newWeapon);
                            }

                            if (currentPlayerUnlocks != null && currentPlayerUnlocks.Profile != null)
                            {
                                // The weapon's SlotId goes into the loadout slot it belongs to, so
                                // melee and other weapons land in separate slots.
                                currentPlayerUnlocks.Profile.Loadout.SetSlotValue(newWeapon.WeaponSlot, newWeapon.SlotId);
                            }
                        }
                    }
                });

            // The delay runs from this call, so it covers both the 0.75 slide-in and the 1.75
            // wait.
            AddPendingCommand(EntityCommand.CreateFromCache(this, CARD_SLIDE_IN_DURATION + UNLOCK_WAIT_DURATION, (cmd) =>
                {
                    if (showItem)
                    {
                        newItem.IsVisible = true;
                        cardSlideOutAnims[newItem].StartAnimation();
                    }

                    // Starts the text fade in Update from full opacity, in step with the card's
                    // slide-out.
                    isTextFadingOut = true;
                    textAlpha = 1.0f;
                    cardSlideOutAnims[card].StartAnimation();
                }));

            cardSlideOutAnims[card].OnAnimComplete = new Action<UIEntityAnimator>(a =>
            {
                card.IsVisible = false;
                message.IsVisible = false;
                ProcessCurrentPlayerUnlocks();
            });
        }

        /// <summary>
        /// Clears every record and returns it to the pool, hides all cards, and clears animator
        /// callbacks and pending commands, so no queued slide-out, next-profile step or stale
        /// callback can advance playback afterwards.
        /// </summary>
        public void Reset()
        {
            while (pendingUnlocks.Count > 0)
            {
                var keyValue = pendingUnlocks.ElementAt(0);
                var unlocks = keyValue.Value;
                pendingUnlocks.Remove(unlocks.Profile);
                // Records go back to the pool cleared, because GetPlayerUnlocks reuses them
                // without resetting them.
                unlocks.Clear();
                playerUnlocksCache.Insert(unlocks);
            }

            if (currentPlayerUnlocks != null)
            {
                currentPlayerUnlocks.Clear();
                playerUnlocksCache.Insert(currentPlayerUnlocks);
                currentPlayerUnlocks = null;
            }

            cardBack.IsVisible = false;
            cardAchievement.IsVisible = false;
            cardLevelUp.IsVisible = false;
            cardNewHat.IsVisible = false;
            cardNewWeapon.IsVisible = false;
            cardTeamWin.IsVisible = false;
            cardWin.IsVisible = false;
            newItem.IsVisible = false;
            message.IsVisible = false;

            foreach (var anim in frameAnims)
            {
                // Callbacks are removed before deactivation, so stopping an animator cannot
                // trigger ProcessCurrentPlayerUnlocks.
                anim.OnAnimComplete = null;
                if (anim.IsActivated)
                {
                    anim.Deactivate();
                }
            }

            cardBackAnim.OnAnimComplete = null;
            if (cardBackAnim.IsActivated)
            {
                cardBackAnim.Deactivate();
            }

            foreach (var anim in cardPopInAnims.Values)
            {
                anim.OnAnimComplete = null;
                if (anim.IsActivated)
                {
                    anim.Deactivate();
                }
            }

            foreach (var anim in cardSlideOutAnims.Values)
            {
                anim.OnAnimComplete = null;
                if (anim.IsActivated)
                {
                    anim.Deactivate();
                }
            }

            ProcessAddRemoves();
            // Drops scheduled commands such as a pending slide-out or the delayed
            // ProcessNextPlayerUnlocks.
            ClearPendingCommands();

            if (IsActivated)
            {
                Deactivate();
            }
        }

        /// <summary>
        /// Fades the message over CARD_SLIDE_OUT_DURATION: at dt = 1/60 alpha falls by about 0.037
        /// per update and drops below zero after about 28 updates, when the message is hidden.
        /// </summary>
        public override void Update(float dt)
        {
            base.Update(dt);

            if (isTextFadingOut)
            {
                textAlpha -= (dt / CARD_SLIDE_OUT_DURATION);

                if (textAlpha < 0.0f)
                {
                    message.IsVisible = false;
                    isTextFadingOut = false;
                }
                else
                {
                    // textAlpha is between 0 and 1 here, so the byte stays within 0 to 255.
                    message.Alpha = (byte)(255 * textAlpha);
                }
            }
        }

        /// <summary>
        /// Pooled per-profile record; Clear must reset every field, because a record is reused for
        /// other profiles.
        /// </summary>
        private class PlayerUnlocks
        {
            public PlayerProfile Profile;
            public bool IsWin;
            public Queue<HatDef> NewHats = new Queue<HatDef>();
            public Queue<WeaponSettings> NewWeapons = new Queue<WeaponSettings>();
            public Queue<LevelUp> LevelUps = new Queue<LevelUp>();
            public Queue<Achievement> Achievements = new Queue<Achievement>();

            public bool IsEmpty { get { return !IsWin && NewHats.Count == 0 && NewWeapons.Count == 0 && LevelUps.Count == 0 && Achievements.Count == 0; } }

            public void Clear()
            {
                this.Profile = null;
                IsWin = false;
                NewHats.Clear();
                NewWeapons.Clear();
                LevelUps.Clear();
                Achievements.Clear();
            }

            /// <summary>
            /// Level and XP before and after one level-up, used to set the gamer card before and
            /// after the card is shown.
            /// </summary>
            public struct LevelUp
            {
                public int PrevLevel;
                public int PrevXP;
                public int NewLevel;
                public int NewXP;

                public LevelUp(int prevLevel, int prevXP, int newLevel, int newXP)
                {
                    this.PrevLevel = prevLevel;
                    this.PrevXP = prevXP;
                    this.NewLevel = newLevel;
                    this.NewXP = newXP;
                }
            }
        }
    }
}
