/*
 * Runs a tutorial overlay that walks the first local human player through a fixed run of states,
 * from Hello to Goodbye. Each state has a dialog text, an optional hint for mouse/keyboard or
 * controller, and a voice cue. Initialize builds one entity bundle per state from entity names
 * derived from the state's number. OnActivate picks the player and starts Hello. Update then polls
 * the player each frame to decide when to advance, and TransitionTo animates the old state out and
 * the new one in, with OnStateStarted applying each state's level commands. Reaching Complete
 * marks the profile and deactivates the screen.
 */
using System;
using System.Collections.Generic;
using Velrovia;
using Velrovia.Audio;
using Velrovia.Entities;
using Velrovia.UI;
using Microsoft.Xna.Framework;
using SquareHeroes.Entities;
using SquareHeroes.Entities.PlayerControllers;

namespace SquareHeroes.Menu
{
    public class TutorialScreen : GameScreen
    {
        /// <summary>
        /// Hello and Goodbye wait this long on transitionTimer, in the same units as the dt passed
        /// to Update, before advancing without any player action.
        /// </summary>
        private const float TRANSITION_TIME_INTRO = 10f;
        private const float TRANSITION_TIME_OUTRO = 10f;

        /// <summary>
        /// NotStarted means no state is on screen, so TransitionTo skips the animate-out step.
        /// </summary>
        private TutorialState currentState = TutorialState.NotStarted;

        /// <summary>
        /// Its interval is set again and reset in OnStateStarted for Hello and Goodbye, so both
        /// constants take effect there.
        /// </summary>
        private Velrovia.Util.SimpleTimer transitionTimer = new Velrovia.Util.SimpleTimer(TRANSITION_TIME_INTRO);

        private Image background;
        private Image head;
        /// <summary>
        /// The background and head animators are shared by every state; only animBackground
        /// receives the completion callback, which drives the state sequence.
        /// </summary>
        private UIEntityAnimator animBackground;
        private UIEntityAnimator animHead;

        /// <summary>
        /// Keyed by the int value of TutorialState and filled for each state from Hello through
        /// Goodbye; values outside that range, such as NotStarted or Complete, have no entry, and
        /// indexing them would throw.
        /// </summary>
        private Dictionary<int, TutorialStateEntities> stateEntities = new Dictionary<int, TutorialStateEntities>();

        /// <summary>
        /// Chosen in OnActivate as the first local human player in the current level;
        /// IsUsingMouseKeyboard and the Update checks read it.
        /// </summary>
        private Player player;

        /// <summary>
        /// Set by the radial menu callback and cleared whenever a state starts, so only a use
        /// during the RadialMenu state advances it.
        /// </summary>
        bool radialMenuUsed = false;
        /// <summary>
        /// True from TransitionTo until OnStateStarted; Update skips its checks meanwhile, so a
        /// condition can't start a second transition mid-animation.
        /// </summary>
        bool isTransitioning = false;

        /// <summary>
        /// Cue from the last state that animated in, kept so it can be stopped before the next
        /// voice line starts.
        /// </summary>
        private Cue currentVoice;

        public TutorialScreen()
        {
            PassDraw = true;
            PassUpdate = true;
            PassInput = true;
        }

        public override void Initialize(VelroviaGame game)
        {
            base.Initialize(game);

            background = GetEntity<Image>("background");
            head = GetEntity<Image>("head");

            UIEntitySettings entitySettings = background.Settings;
            // Shared start offset for every animator: X is 0 and Y is 0.5 plus half the
            // background's height, e.g. a Size.Y of 0.4 gives (0, 0.7).
            Vector2 start = new Vector2(0, 0.5f + entitySettings.Size.Y * 0.5f);

            animBackground = new UIEntityAnimator(background, start, Vector2.One, 0.5f, true, true);
            animHead = new UIEntityAnimator(head, start, Vector2.One, 0.5f, true, true);

            // Relies on Hello through Goodbye being contiguous enum values; names come from the
            // int value, so value 3 gives "text03", "text03MouseKB", "text03Controller" and
            // "Tutorial03".
            for (TutorialState state = TutorialState.Hello; state <= TutorialState.Goodbye; state++)
            {
                // The two button texts are treated as optional and null-checked wherever they are
                // used, while Dialog is used unchecked.
                TutorialStateEntities entities = new TutorialStateEntities
                {
                    Dialog = GetEntity<Text>(String.Format("text0{0}", (int)state)),
                    ButtonMouseKB = GetEntity<Text>(String.Format("text0{0}MouseKB", (int)state)),
                    ButtonController = GetEntity<Text>(String.Format("text0{0}Controller", (int)state)),
                    SoundId = String.Format("Tutorial0{0}", (int)state)
                };

                // Only these three states get a key or button name filled into their hint;
                // WeaponToggle and RadialMenu both use ToggleMelee.
                PlayerInputs? input = null;
                switch (state)
                {
                    case TutorialState.Melee:
                        input = PlayerInputs.Attack;
                        break;
                    case TutorialState.WeaponToggle:
                        input = PlayerInputs.ToggleMelee;
                        break;
                    case TutorialState.RadialMenu:
                        input = PlayerInputs.ToggleMelee;
                        break;
                }

                if (input.HasValue)
                {
                    if (entities.ButtonMouseKB != null)
                    {
                        // The translated string is a format string whose {0} receives the bound
                        // key name; these texts are set only here, once per Initialize.
                        entities.ButtonMouseKB.TextValue = String.Format(parentGame.Resources.GetString(entities.ButtonMouseKB.Settings.TranslationTag), ControlsScreen.GetKeyNameForInput(input.Value));
                    }
                    if (entities.ButtonController != null)
                    {
                        entities.ButtonController.TextValue = String.Format(parentGame.Resources.GetString(entities.ButtonController.Settings.TranslationTag), ControlsScreen.GetGamepadButtonNameForInput(input.Value));
                    }
                }

                // Transition starts every animator in this list, so a state's texts slide together
                // with the background and head.
                entities.Anims.Add(new UIEntityAnimator(entities.Dialog, start, Vector2.One, 0.5f, true, true));
                if (entities.ButtonMouseKB != null)
                {
                    entities.Anims.Add(new UIEntityAnimator(entities.ButtonMouseKB, start, Vector2.One, 0.5f, true, true));
                }
                if (entities.ButtonController != null)
                {
                    entities.Anims.Add(new UIEntityAnimator(entities.ButtonController, start, Vector2.One, 0.5f, true, true));
                }

                stateEntities[(int)state] = entities;
            }
        }

        /// <summary>
        /// Keyboard1 is the only device counted as mouse/keyboard; any other device shows the
        /// controller hint.
        /// </summary>
        private bool IsUsingMouseKeyboard
        {
            get { return player.PlayerInstanceSettings.InputDevice == Velrovia.Inputs.InputDevice.Keyboard1; }
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            foreach (Player p in SquareHeroesGame.Instance.CurrentLevel.AllPlayers)
            {
                if (p.IsLocalHumanPlayer)
                {
                    player = p;
                    break;
                }
            }

            // Hides every state so only the one TransitionTo reveals is shown.
            for (TutorialState state = TutorialState.Hello; state <= TutorialState.Goodbye; state++)
            {
                SetStateEntitiesVisible(state, false);
            }

            ((player.playerController as LocalPlayerController).RadialMenu).OnRadialMenuUsedToSwitchWeapons = OnRadialMenuUsed;

            // Resetting to NotStarted makes TransitionTo take the branch with no animate-out, even
            // if the screen was left mid-tutorial before.
            currentState = TutorialState.NotStarted;
            TransitionTo(TutorialState.Hello);
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();

            (player.playerController as LocalPlayerController).RadialMenu.OnRadialMenuUsedToSwitchWeapons = null;
        }

        private void OnRadialMenuUsed()
        {
            radialMenuUsed = true;
        }

        /// <summary>
        /// Runs as the animate-in completion callback; it ends the transition, then applies the new
        /// state's timer or level command.
        /// </summary>
        private void OnStateStarted(TutorialState nextState)
        {
            isTransitioning = false;
            currentState = nextState;

            // Cleared here so a radial menu use from an earlier state can't carry over.
            radialMenuUsed = false;

            LevelScreen level = SquareHeroesGame.Instance.CurrentLevel;
            switch (currentState)
            {
                case TutorialState.Hello:
                {
                    // Hello and Goodbye re-arm the timer that Update waits on.
                    transitionTimer.Interval = TRANSITION_TIME_INTRO;
                    transitionTimer.Reset();

                    break;
                }
                case TutorialState.Goodbye:
                {
                    transitionTimer.Interval = TRANSITION_TIME_OUTRO;
                    transitionTimer.Reset();

                    break;
                }
                case TutorialState.Melee:
                {
                    // Aliens group "aliens1" is added here and removed when WeaponToggle starts;
                    // "aliens2" follows the same pattern with Aiming and RadialMenu.
                    level.AddPendingCommand(EntityCommand.CreateFromCache(level, "aliens1", CommandType.AddGroup, 2.0f));
                    break;
                }
                case TutorialState.WeaponToggle:
                {
                    level.AddPendingCommand(EntityCommand.CreateFromCache(level, "aliens1", CommandType.RemoveGroup, 0));
                    break;
                }
                case TutorialState.Aiming:
                {
                    level.AddPendingCommand(EntityCommand.CreateFromCache(level, "aliens2", CommandType.AddGroup, 2.0f));
                    break;
                }
                case TutorialState.RadialMenu:
                {
                    level.AddPendingCommand(EntityCommand.CreateFromCache(level, "aliens2", CommandType.RemoveGroup, 2.0f));
                    break;
                }
            }
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            if (isTransitioning)
            {
                return;
            }

            switch (currentState)
            {
                case TutorialState.Hello:
                case TutorialState.Goodbye:
                {
                    // The timer is only updated while not Ready; once it reports elapsed, the
                    // state moves to the next enum value.
                    if (!transitionTimer.Ready && transitionTimer.Update(dt))
                    {
                        TransitionTo(currentState + 1);
                    }
                    break;
                }
                case TutorialState.Melee:
                {
                    // Advances as soon as the player's CurrentUnlock is anything other than Melee.
                    if (player.CurrentUnlock != Weapons.WeaponSlot.Melee)
                    {
                        TransitionTo(currentState + 1);
                    }
                    break;
                }
                case TutorialState.WeaponToggle:
                {
                    if (player.ActiveWeaponSlot == Weapons.WeaponSlot.Light)
                    {
                        TransitionTo(currentState + 1);
                    }
                    break;
                }
                case TutorialState.Aiming:
                {
                    if (player.CurrentUnlock == Weapons.WeaponSlot.Heavy)
                    {
                        TransitionTo(currentState + 1);
                    }
                    break;
                }
                case TutorialState.RadialMenu:
                {
                    // Only a radial menu weapon switch made since this state started counts.
                    if (radialMenuUsed)
                    {
                        TransitionTo(currentState + 1);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Runs the outgoing state's animate-out, then the incoming state's animate-in, through
        /// nested completion callbacks; currentState changes only when the animate-in ends.
        /// </summary>
        private void TransitionTo(TutorialState nextState)
        {
            isTransitioning = true;

            if (currentState != TutorialState.NotStarted)
            {
                Transition(currentState, false, delegate (UIEntityAnimator a)
                {
                    // Complete has no entities, so it is handled before any visibility or
                    // animation call would index it.
                    if (nextState == TutorialState.Complete)
                    {
                        player.Profile.IsTutorialComplete = true;

                        // Marks the profile, notifies the achievement manager and the
                        // OnTutorialComplete listener, then deactivates without animating anything
                        // in.
                        Profile.AchievementManager.OnTutorialComplete(player);

                        if (OnTutorialComplete != null)
                        {
                            OnTutorialComplete();
                        }

                        Deactivate();

                        return;
                    }

                    // The swap waits until the animate-out finishes so the old texts stay visible
                    // while they slide away.
                    SetStateEntitiesVisible(currentState, false);
                    SetStateEntitiesVisible(nextState, true);

                    Transition(nextState, true, delegate (UIEntityAnimator a2)
                    {
                        OnStateStarted(nextState);
                    });

                });
            }
            else
            {
                SetStateEntitiesVisible(nextState, true);
                Transition(nextState, true, delegate (UIEntityAnimator a2)
                {
                    OnStateStarted(nextState);
                });
            }
        }

        private void SetStateEntitiesVisible(TutorialState state, bool vis)
        {
            // Throws for states with no bundle, so callers pass only Hello through Goodbye.
            TutorialStateEntities entities = stateEntities[(int)state];

            entities.Dialog.IsVisible = vis;

            if (entities.ButtonMouseKB != null)
            {
                // Only the hint for the player's current device is shown; this reads player, so it
                // needs OnActivate to have run.
                entities.ButtonMouseKB.IsVisible = vis && IsUsingMouseKeyboard;
            }
            if (entities.ButtonController != null)
            {
                entities.ButtonController.IsVisible = vis && !IsUsingMouseKeyboard;
            }
            
        }

        private void Transition(TutorialState state, bool transitionIn, Action<UIEntityAnimator> onComplete)
        {
            // Only the background animator gets onComplete, so the sequence advances on its
            // timing; the other animators start at the same moment with the same 0.5f argument.
            animBackground.OnAnimComplete = onComplete;
            animBackground.StartAnimation(!transitionIn);
            animHead.StartAnimation(!transitionIn);

            foreach (UIEntityAnimator anim in stateEntities[(int)state].Anims)
            {
                anim.StartAnimation(!transitionIn);
            }

            // Voice lines play only when a state animates in, and any cue still playing is stopped
            // first so two lines never overlap.
            if (transitionIn)
            {
                string soundId = stateEntities[(int)state].SoundId;
                if (!String.IsNullOrEmpty(soundId))
                {
                    if (currentVoice != null && currentVoice.IsPlaying)
                    {
                        currentVoice.Stop();
                    }
                    currentVoice = parentGame.Audio.Play(soundId, true);
                }
            }
        }

        /// <summary>
        /// Invoked once the tutorial reaches Complete, after the profile is marked and before
        /// Deactivate.
        /// </summary>
        public Action OnTutorialComplete;
    }
}
