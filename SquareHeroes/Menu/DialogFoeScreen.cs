/*
 * Runs the tournament dialog sequence as an overlay that blocks input to lower screens. Each entry
 * animates in, waits in the Reading state for a button press, then animates out and moves on to
 * the next entry. The screen deactivates after the last one. While it is active, level camera and
 * player input are disabled and loadout screens are hidden. On deactivation these are restored and
 * DeActivatedCallback is invoked. Foe lines play random chat sounds for a time that scales with
 * the text length.
 */
using System;
using System.Collections.Generic;
using Velrovia;
using Velrovia.Audio;
using Velrovia.Inputs;
using Velrovia.UI;
using Velrovia.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using SquareHeroes.Entities;
using SquareHeroes.Resources;
using SquareHeroes.Weapons;

namespace SquareHeroes.Menu
{
	class DialogFoeScreen : GameScreen
	{
		enum DialogState
		{
			AnimatingIn,
			AnimatingOut,
			Reading
		}

		const float ANIM_DURATION = 0.5f;
		const float CHAT_SECONDS_PER_CHAR = 0.1f;

		public DialogFoeScreen()
		{
			// The screen draws and updates the screens beneath it but keeps their input from them.
			PassDraw = true;
			PassUpdate = true;
			PassInput = false;
		}

		PlayerInstanceSettings playerInst;

		DialogState state;

		int dialogId;

		Image background;
		Text text;
		Text nextText;
		CharacterClip foeClip;
		Image scientistHead;
		Text foeName;
		PlayerSettings foeSettings;

		List<UIEntityAnimator> anims;

		bool IsUsingMouseKeyboard {
			get {
				return playerInst != null && playerInst.InputDevice == InputDevice.Keyboard1;
			}
		}

		TournamentDialogEntry CurrentDialog {
			get {
				List<TournamentDialogEntry> dialogs = GameStatus.Instance.Scenario.TournamentDialogs;
				// Returns null when there are no dialogs or the index is past the end, so callers
				// must check for null.
				if (dialogs == null || dialogId >= dialogs.Count)
					return null;

				return dialogs[dialogId];
			}
		}

		internal Action<DialogFoeScreen> DeActivatedCallback;
		Cue chatCue;
		int lastChatId;
		double nextChatTime;
		double maxChatTime;

		public override void Initialize(VelroviaGame game)
		{
			base.Initialize(game);

			background = GetEntity<Image>("background");
			text = GetEntity<Text>("text");
			nextText = GetEntity<Text>("nextText");
			foeClip = GetEntity<CharacterClip>("foeClip");
			foeName = GetEntity<Text>("foeName");
			scientistHead = GetEntity<Image>("scientistHead");

			// Animate off bottom
			Vector2 animOut = new Vector2(0, 0.5f + background.Settings.Size.Y * 0.5f);

			anims = new List<UIEntityAnimator>();
			anims.Add(new UIEntityAnimator(background, animOut, Vector2.One, ANIM_DURATION, true, true));
			anims.Add(new UIEntityAnimator(text, animOut, Vector2.One, ANIM_DURATION, true, true));
			anims.Add(new UIEntityAnimator(nextText, animOut, Vector2.One, ANIM_DURATION, true, true));
			anims.Add(new UIEntityAnimator(foeClip, animOut, Vector2.One, ANIM_DURATION, true, true));
			anims.Add(new UIEntityAnimator(foeName, animOut, Vector2.One, ANIM_DURATION, true, true));
			anims.Add(new UIEntityAnimator(scientistHead, animOut, Vector2.One, ANIM_DURATION, true, true));
		}

		protected override void OnActivate()
		{
			base.OnActivate();

			// Don't allow player input or centre camera on player
			parentGame.GetScreen<LevelScreen>().IsCameraControllerDisabled = true;
			parentGame.GetScreen<LevelScreen>().IsPlayerInputDisabled = true;

			// The first local human player decides whether the prompt shows keyboard or gamepad
			// controls. If none is found, the gamepad wording is used.
			foreach(PlayerInstanceSettings inst in GameStatus.Instance.Players) {
				if (inst.IsLocalHumanPlayer) {
					playerInst = inst;
					break;
				}
			}

			nextText.ClearBuilder();
			nextText.Append(IsUsingMouseKeyboard ? Strings.Dialog_Mouse_Next : Strings.Dialog_Controller_Next);
			nextText.Append(" ");
			nextText.Append(IsUsingMouseKeyboard ? ControlsScreen.GetInputKeyDisplayName(ButtonGeneric.Escape) : ControlsScreen.GetGamepadButtonDisplayName(GamePadButton.Start));

			dialogId = 0;
			AnimateIn();

			// Loadout screens are hidden here and shown again in OnDeactivate, so the two calls
			// are paired.
			SquareHeroesGame.Instance.SetDrawEnabledAndHandleInputOnActiveScreensOfType<LoadoutScreen>(false);
		}

		protected override void OnDeactivate()
		{
			base.OnDeactivate();

			if (SquareHeroesGame.Instance.CurrentLevel != null) {
				SquareHeroesGame.Instance.CurrentLevel.IsCameraControllerDisabled = false;
				SquareHeroesGame.Instance.CurrentLevel.IsPlayerInputDisabled = false;
			}

			SquareHeroesGame.Instance.SetDrawEnabledAndHandleInputOnActiveScreensOfType<LoadoutScreen>(true);

			// The completion callback is cleared so that a pending animation cannot start another
			// dialog after deactivation.
			anims[0].OnAnimComplete = null;

			if (DeActivatedCallback != null)
				DeActivatedCallback(this);
		}

		public override void Update(float dt)
		{
			base.Update(dt);

			if (state == DialogState.Reading) {
				if (CurrentDialog != null && !CurrentDialog.IsScientist) {
					UpdateChatAudio();
				}

				// Input is only checked while Reading, so presses during the in and out animations
				// are ignored.
				if (Input.ButtonJustDownMapped(1) || Input.ButtonJustDownGeneric(ButtonGeneric.Escape)) {
					AnimateOut();
				}
			}
		}

		void UpdateChatAudio()
		{
			if (foeSettings == null)
				return;

			if (foeSettings.ChatSounds.Count < 1)
				return;

			// Chat sound plays only while the total time is before maxChatTime. Setting
			// nextChatTime to MaxValue stops a replay until the current cue has finished.
			if (base.TotalTime > nextChatTime && base.TotalTime < maxChatTime) {
				PlayChatAudio();
				nextChatTime = double.MaxValue; // There should be a new call to UpdateChatAudio after this so this shouldn't cause problems
			}
			else if (chatCue != null && !chatCue.IsPlaying) {
				// Once a cue stops, the next one is scheduled 0 to 0.5 s later. After maxChatTime
				// the sound is rescheduled but never played.
				nextChatTime = base.TotalTime + (0.5f * Rand.NextFloat());
				chatCue = null;
			}
		}

		void PlayChatAudio()
		{
			if (foeSettings == null)
				return;

			// ensure we don't play the same sound twice in a row
			int chatId = Rand.Next(foeSettings.ChatSounds.Count);
			// The random pick is repeated only while more than one sound exists, so a single sound
			// can still repeat and the loop cannot spin forever.
			while (chatId == lastChatId && foeSettings.ChatSounds.Count > 1)
				chatId = Rand.Next(foeSettings.ChatSounds.Count);

			chatCue = parentGame.Audio.Play(foeSettings.ChatSounds[chatId], true);

			// The pitch is spread evenly between -0.2 and 0.2.
			chatCue.Sound.Pitch = 0.2f * (-1f + 2f * Rand.NextFloat());
			chatCue.Sound.Volume = 0.5f;
			lastChatId = chatId;
		}

		void StartAnimations(bool animateOut, Action<UIEntityAnimator> onComplete)
		{
			// Only the first animator gets the completion callback. All animators share the same
			// duration, so the callback fires once per transition.
			anims[0].OnAnimComplete = onComplete;

			foreach(UIEntityAnimator anim in anims) {
				anim.StartAnimation(animateOut);
			}
		}

		void UpdateDialog()
		{
			TournamentDialogEntry entry = CurrentDialog;
			if (entry == null)
				return;

			string entryDialog = parentGame.Resources.GetString(entry.Dialog);
			text.TextValue = entryDialog;

			// The chat window starts when the entry begins animating in. For example, a
			// 40-character line gives 4.0 s, of which the 0.5 s animation uses part.
			maxChatTime = base.TotalTime + (entryDialog.Length * CHAT_SECONDS_PER_CHAR);

			// Scientist entries return before foeSettings is loaded. They keep the previous foe's
			// settings, but Update skips chat audio for scientist entries.
			if (entry.IsScientist) {
				foeName.TextValue = "";
				scientistHead.IsVisible = true;
				foeClip.IsVisible = false;
				return;
			}

			BotDefinition foe = BotDefinition.Foes[(ushort)entry.Character];
			foeName.TextValue = parentGame.Resources.GetString(foe.Name);
			foeSettings = base.ParentGame.Content.Load<PlayerSettings>(foe.SkinFile);
			foeClip.Character = entry.Character;
			foeClip.PlayAnim("weapon_none");
			foeClip.SetGunArmRotation(80);
			foeClip.IsVisible = true;
			scientistHead.IsVisible = false;
		}

		void AnimateIn()
		{
			state = DialogState.AnimatingIn;
			// Setting this to 0 lets the first chat sound play on the first Reading update.
			nextChatTime = 0;

			UpdateDialog();
			StartAnimations(false, OnAnimInComplete);
		}

		void OnAnimInComplete(UIEntityAnimator anim)
		{
			state = DialogState.Reading;

			TournamentDialogEntry entry = CurrentDialog;
			if (entry != null && entry.IsScientist && !string.IsNullOrEmpty(entry.SoundToPlay)) {
				// The scientist's line is stored in chatCue so that StopChatAudio can cut it off
				// when the entry animates out.
				chatCue = SquareHeroesGame.Instance.Audio.Play(entry.SoundToPlay, true);
			}
		}

		void AnimateOut()
		{
			state = DialogState.AnimatingOut;
			StartAnimations(true, OnAnimOutComplete);
			StopChatAudio();
		}

		void StopChatAudio()
		{
			if (chatCue != null && chatCue.IsPlaying)
				chatCue.Stop();
		}

		void OnAnimOutComplete(UIEntityAnimator cmd)
		{
			dialogId++;
			// The count is read again here, so the sequence ends as soon as dialogId reaches the
			// end of the list.
			if (dialogId < GameStatus.Instance.Scenario.TournamentDialogs.Count) {
				AnimateIn();
			}
			else {
				base.Deactivate();
			}
		}
	}
}
