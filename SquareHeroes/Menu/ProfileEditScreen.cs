/*
 * Lets a player customize a profile: hat, melee weapon, colour and controller, plus name and email
 * through ProfileCreateScreen in edit mode. The caller sets CurrentProfile before activation.
 * OnActivate then finds the matching player instance and scrolls the hat and melee strips so the
 * profile's current choices start the view. Hats and available melees are shown four at a time in
 * fixed menu items and images. startPosHats and startPosMelees give the list index shown in slot
 * 0, so visible slot i shows list entry startPos + i. Choices are written directly into
 * CurrentProfile, and profiles are persisted on OK, on Back and after a successful name edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velrovia;
using Velrovia.UI;
using Microsoft.Xna.Framework;
using SquareHeroes.Weapons;

namespace SquareHeroes.Menu
{
  using Velrovia.Inputs;
  using Velrovia.Util;
  using SquareHeroes.Profile;
  using Strings = SquareHeroes.Resources.Strings;

  /// <summary>
  /// The profile edit screen.
  /// </summary>
  class ProfileEditScreen : MenuScreen
  {
    /// <summary>
    /// Mapped ids for Input's Mapped queries: Back saves and closes like OK, and Left and Right
    /// page the focused strip by four.
    /// </summary>
    private const int MappedButtonBack = 2;
    private const int MappedButtonLeft = 9;
    private const int MappedButtonRight = 10;

    GamerCard gamerCard;
    PlayerInstanceSettings playerInst;

    /// <summary>
    /// Parallel lists: menu item i and image i together form visible slot i of the melee strip.
    /// </summary>
    List<MenuItem> menuItemsMelees = new List<MenuItem>();
    List<Image> imagesMelees = new List<Image>();
    /// <summary>
    /// Weapons from PlayerProfile.Weapons whose slot is Melee and whose IsAvailable is true, in
    /// list order; scrolling and slot lookups index this list, not SlotId.
    /// </summary>
    List<MeleeWeaponSettings> melees;
    Vector2 defaultSizeMelee;
    /// <summary>
    /// Index into melees of the weapon shown in slot 0, clamped to 0 through melees.Count - 4.
    /// </summary>
    int startPosMelees;
    
    List<MenuItem> menuItemsHats = new List<MenuItem>();
    List<Image> imagesHats = new List<Image>();
    Vector2 defaultSizeHat;
    /// <summary>
    /// Index into PlayerProfile.Hats of the hat shown in slot 0, clamped to 0 through Hats.Count -
    /// 4.
    /// </summary>
    int startPosHats;
    
    Text txtItemName, txtItemStats;
    MenuItem mnuSetController;
    float timeHeld;

    /// <summary>
    /// Profile being edited; it must be set before Activate, because OnActivate dereferences it.
    /// </summary>
    public PlayerProfile CurrentProfile;

    public ProfileEditScreen()
    {
      this.PassUpdate = true;
    }

    public override void Initialize(VelroviaGame game)
    {
      base.Initialize(game);

      mnuSetController = this.GetEntity<MenuItem>("mnuSetController");
      mnuSetController.OnItemExecuted = this.OnSetController;

      this.GetEntity<MenuItem>("mnuEditName").OnItemExecuted = this.OnEditHero;
      this.GetEntity<MenuItem>("mnuOK").OnItemExecuted = this.OnOK;

      this.GetEntity<MenuItem>("mnuMeleeLeft").OnItemExecuted = (mi) => OnMeleesMoved(-1);
      this.GetEntity<MenuItem>("mnuMeleeRight").OnItemExecuted = mi => OnMeleesMoved(1);

      this.GetEntity<MenuItem>("mnuHatLeft").OnItemExecuted = mi => OnHatsMoved(-1);
      this.GetEntity<MenuItem>("mnuHatRight").OnItemExecuted = mi => OnHatsMoved(1);

      this.gamerCard = this.GetEntity<GamerCard>();

      // Get a list of all unlocked melees
      this.melees = new List<MeleeWeaponSettings>();
      foreach (var w in PlayerProfile.Weapons)
      {
        if (w.WeaponSlot == WeaponSlot.Melee && w.IsAvailable)
        {
          melees.Add((MeleeWeaponSettings)w);
        }
      }

      // Each strip takes four slots from the layout (mnuMelee0 to 3 and imgMelee0 to 3, likewise
      // for hats); the scroll clamps subtract this count.
      for (int i = 0; i < 4; ++i)
      {
        MenuItem mi = this.GetEntity<MenuItem>("mnuMelee" + i);
        mi.OnItemExecuted = this.MeleeToggled;
        this.menuItemsMelees.Add(mi);

        this.imagesMelees.Add(this.GetEntity<Image>("imgMelee" + i));
      }

      // Slot 0's layout size is kept as the base that PlayerSheet scales for each graphic, because
      // the refresh loops overwrite every image's own size.
      defaultSizeMelee = this.imagesMelees[0].Settings.Size;

      for (int i = 0; i < 4; ++i)
      {
        MenuItem mi = this.GetEntity<MenuItem>("mnuHat" + i);
        mi.OnItemExecuted = this.HatToggled;
        this.menuItemsHats.Add(mi);

        this.imagesHats.Add(this.GetEntity<Image>("imgHat" + i));
      }

      defaultSizeHat = this.imagesHats[0].Settings.Size;

      this.GetEntity<Slider>("btnColourSlider").OnValueChanged += this.ProfileEditScreen_OnColourValueChanged;

      this.txtItemName = this.GetEntity<Text>("txtItemName");
      this.txtItemStats = this.GetEntity<Text>("txtItemStats");
    }

    /// <summary>
    /// This method is a bit odd because it is only called if none of the profile screen menu items handle (consume)
    /// the menu input.  Ideally, each profile item menu for a given direction would have a 'bump' sound, but since
    /// this is a relatively obscure situation, its fine.
    /// </summary>
    internal bool OnUnhandledProfileItemInput(ProfileMenuItem mni, MenuInputs menuInput)
    {
      // Scroll positions are captured first, so the return value shows whether the edge press
      // actually scrolled; at either end the clamp leaves the position unchanged and false is
      // returned.
      int oldHat = startPosHats;
      int oldMelee = startPosMelees;

      // Only Left on a strip's first slot or Right on its last slot scrolls that strip, by one
      // entry.
      if (mni.Equals(this.menuItemsHats[0]) && menuInput == MenuInputs.Left)
      {
        OnHatsMoved(-1);
      }
      else if (mni.Equals(this.menuItemsHats[this.menuItemsHats.Count - 1]) && menuInput == MenuInputs.Right)
      {
        OnHatsMoved(1);
      }
      else if (mni.Equals(this.menuItemsMelees[0]) && menuInput == MenuInputs.Left)
      {
        OnMeleesMoved(-1);
      }
      else if (mni.Equals(this.menuItemsMelees[this.menuItemsMelees.Count - 1]) && menuInput == MenuInputs.Right)
      {
        OnMeleesMoved(1);
      }

      return (oldHat != startPosHats || oldMelee != startPosMelees);
    }

    private void OnHatsMoved(int offset)
    {
      // Clamps to 0 through Hats.Count - 4. For example, with 10 hats, startPosHats 5 and offset 4
      // gives min(max(9, 0), 6) = 6, which shows the last four hats.
      this.startPosHats = Math.Min(Math.Max(this.startPosHats + offset, 0), PlayerProfile.Hats.Count - this.menuItemsHats.Count);
      this.UpdateHatImages();

      // If the selected item is a hat slot, the detail text switches to the hat that has now
      // scrolled into that slot.
      int id = this.menuItemsHats.IndexOf(this.CurrentItem);
      if (id >= 0)
      {
        this.UpdateItemTextHat(this.startPosHats + id);
      }
    }

    private void OnMeleesMoved(int offset)
    {
      // Same clamp against the available melees, 0 through melees.Count - 4.
      this.startPosMelees = Math.Min(Math.Max(this.startPosMelees + offset, 0), this.melees.Count - this.menuItemsMelees.Count);
      this.UpdateMeleeImages();

      int id = this.menuItemsMelees.IndexOf(this.CurrentItem);
      if (id >= 0)
      {
        this.UpdateItemTextMelee(this.startPosMelees + id);
      }
    }

    /// <summary>
    /// Turns the slider proportion into a colour on the gamer card's profile and redraws the card.
    /// </summary>
    private void ProfileEditScreen_OnColourValueChanged(Slider slider)
    {
      this.gamerCard.CurrentProfile.Colour = PlayerProfile.GetColourFromHue(slider.SliderProportion);
      this.gamerCard.UpdateColour();

      this.UpdatePlayerColour(this.playerInst, this.gamerCard.CurrentProfile.Colour);
    }

    private void UpdatePlayerColour(PlayerInstanceSettings pis, Color col)
    {
    }

    protected override void OnActivate()
    {
      base.OnActivate();

      this.gamerCard.CurrentProfile = this.CurrentProfile;

      this.playerInst = GameStatus.Instance.GetPlayerByProfile(CurrentProfile);

      // The slider starts at 1 minus the hue of the profile's colour.
      this.GetEntity<Slider>("btnColourSlider").SliderProportion = 1f - CurrentProfile.Colour.GetHue();

      // Starts the hat strip at the profile's hat, clamped so four entries fit: with 10 hats and
      // Hat 8, startPosHats is 6 and the hat appears in slot 2.
      this.startPosHats = Math.Min(PlayerProfile.Hats.Count - this.menuItemsHats.Count, this.CurrentProfile.Hat);
      this.UpdateHatImages();

      // Uses Loadout.Slot1 as the starting index, clamped to melees.Count - 4.
      this.startPosMelees = Math.Min(this.melees.Count - this.menuItemsMelees.Count, this.CurrentProfile.Loadout.Slot1);
      this.UpdateMeleeImages();

      this.ClearItemText();

      this.gamerCard.Refresh();
      PCGamepadManager.RefreshPads(true);
    }

    private void ClearItemText()
    {
      this.txtItemName.TextValue = string.Empty;
      this.txtItemStats.TextValue = string.Empty;
    }

    /// <summary>
    /// Shows the hat's localized name; an unlocked hat shows its unlock text and perks, a locked
    /// one shows GetUnlockText(true).
    /// </summary>
    private void UpdateItemTextHat(int hatId)
    {
      HatDef wc = PlayerProfile.Hats[hatId];
      this.txtItemName.TextValue = this.parentGame.Resources.GetString(wc.Name);
      if (wc.IsUnlockedBy(this.CurrentProfile))
      {
        this.txtItemStats.TextValue = wc.GetUnlockText() + "\n" + wc.Perks.GetPerkText();
      }
      else
      {
        this.txtItemStats.TextValue = wc.GetUnlockText(true);
      }
    }

    /// <summary>
    /// Takes an index into melees, not a SlotId; an unlocked weapon shows its stats, a locked one
    /// its unlock text.
    /// </summary>
    private void UpdateItemTextMelee(int meleeId)
    {
      MeleeWeaponSettings mws = this.melees[meleeId];
      this.txtItemName.TextValue = this.parentGame.Resources.GetString(mws.WeaponName);
      if (mws.IsUnlockedBy(this.CurrentProfile))
      {
        this.txtItemStats.TextValue = mws.GetStatsText();
      }
      else
      {
        this.txtItemStats.TextValue = mws.GetUnlockText();
      }
    }

    /// <summary>
    /// Gives this player the device that produced the last input. Only the first other player found
    /// holding that device is changed, taking this player's old device in a swap. For example, if
    /// player 2 holds pad B and player 1 presses Set Controller on pad B, player 2 gets player 1's
    /// old device and player 1 gets pad B.
    /// </summary>
    private void OnSetController(MenuItem mi)
    {
      InputDevice dx = Input.LastNormalisedInputDevice;

      // Must not match anyone else
      PlayerInstanceSettings pExist = null;
      foreach (PlayerInstanceSettings p in GameStatus.Instance.Players)
      {
        if (p.InputDevice == dx)
        {
          pExist = p;
          break;
        }
      }

      // If another player already has this controller, swap the input devices to 
      // avoid having 2 players with the same input (this will happen when person 1
      // signs in and changed controllers on first join).
      if (pExist != null && pExist != this.playerInst)
      {
        pExist.InputDevice = this.playerInst.InputDevice;
        UpdatePlayerColour(this.playerInst, this.gamerCard.CurrentProfile.Colour); // We haven't actually assigned this input device yet, so tell the hero what colour we are
        UpdatePlayerColour(pExist, pExist.Color);
      }

      this.playerInst.InputDevice = dx;
      this.gamerCard.ChangeInputDevice(dx);
    }

    /// <summary>
    /// Opens ProfileCreateScreen in edit mode with this profile's id and tag, and with the email of
    /// a signed-in gamer that has the same id, otherwise an empty email. The handler is attached
    /// after Activate and detached in OnEditHeroDone, so each edit leaves no extra subscription
    /// behind.
    /// </summary>
    private void OnEditHero(MenuItem obj)
    {
      ProfileCreateScreen pcs = this.parentGame.GetScreen<ProfileCreateScreen>();
      pcs.IsEditMode = true;
      pcs.EditModeGamerId = this.CurrentProfile.GamerId;
      pcs.EditModeName = this.CurrentProfile.GamerTag;

      var sg = Microsoft.Xna.Framework.GamerServices.Gamer.SignedInGamers.FirstOrDefault(g => g.Id == this.CurrentProfile.GamerId);
      pcs.EditModeEmail = sg == null ? string.Empty : sg.Email;

      pcs.Activate();
      pcs.OnDeactivated += this.OnEditHeroDone;
    }

    /// <summary>
    /// Runs whenever the edit screen closes, including after a cancel. Only a successful edit
    /// copies the new name into the profile and player instance, clears SafeName, persists profiles
    /// and deletes the matching signed-in gamer from the local store.
    /// </summary>
    private void OnEditHeroDone(GameScreen gs)
    {
      ProfileCreateScreen pcs = this.parentGame.GetScreen<ProfileCreateScreen>();
      pcs.OnDeactivated -= this.OnEditHeroDone;

      if (pcs.IsEditModeSuccess)
      {
        // Update profile.
        this.CurrentProfile.GamerTag = pcs.EditModeName;

        if (this.playerInst != null)
        {
          this.playerInst.PlayerName = this.CurrentProfile.GamerTag;
          this.playerInst.SafeName = null;
        }

        // Update medata for this profile
        foreach (var p in Microsoft.Xna.Framework.GamerServices.Gamer.SignedInGamers)
        {
          if (p.Id == this.CurrentProfile.GamerId)
          {
            SquareHeroes.SquareHeroesGame.Instance.PersistPlayerProfiles();
            Microsoft.Xna.Framework.GamerServices.SignedInGamer.DeleteGamerFromLocalStore(p.Id);
            break;
          }
        }

        gamerCard.CurrentProfile = CurrentProfile;
        gamerCard.Smile();
      }
    }

    /// <summary>
    /// Persists all profiles before closing, so every choice made on this screen is saved.
    /// </summary>
    private void OnOK(MenuItem obj)
    {
      SquareHeroesGame.Instance.PersistPlayerProfiles();

      this.Deactivate(0.1f);
    }

    /// <summary>
    /// After the base selection, points the gamer card's look-at at the item's centre and fills the
    /// detail text for hat, melee or controller items; a null CurrentItem clears the text.
    /// </summary>
    public override void SetSelectedItem(int itemId, MenuInputs fromDirection = MenuInputs.NONE,
                                         bool silently = false)
    {
      base.SetSelectedItem(itemId, fromDirection, silently);

      if (this.CurrentItem == null)
      {
        this.ClearItemText();
        return;
      }
      
      var point = this.CurrentItem.ItemRect.Center;
      this.gamerCard.SetPlayerLookAt(new Vector2(point.X, point.Y));

      int hatId = this.menuItemsHats.IndexOf(this.CurrentItem);
      int meleeId = this.menuItemsMelees.IndexOf(this.CurrentItem);
      if (hatId >= 0)
      {
        UpdateItemTextHat(this.startPosHats + hatId);
      }
      else if (meleeId >= 0)
      {
        UpdateItemTextMelee(this.startPosMelees + meleeId);
      }
      else if (this.CurrentItem == this.mnuSetController)
      {
        this.txtItemName.TextValue = string.Empty;
        this.txtItemStats.TextValue = Strings.ProfileEditMenu_ControllerMessage;
      }
      else
      {
        this.ClearItemText();
      }
    }

    /// <summary>
    /// Redraws the four visible melee slots from startPosMelees: locked weapons are tinted black,
    /// and each image's rect and size come from PlayerSheet for its graphic.
    /// </summary>
    private void UpdateMeleeImages()
    {
      for (int i = 0; i < this.imagesMelees.Count; ++i)
      {
        MeleeWeaponSettings mws = this.melees[this.startPosMelees + i];

        bool unl = this.CurrentProfile != null && mws.IsUnlockedBy(this.CurrentProfile);

        // Marks the slot whose weapon SlotId equals Loadout.Slot1 as selected.
        this.menuItemsMelees[i].ToggleItem(mws.SlotId == this.CurrentProfile.Loadout.Slot1);

        Image im = this.imagesMelees[i];
        im.Tint = unl ? Color.White : Color.Black;
        im.SourceRect = PlayerSheet.GetGraphicRect(mws.WeaponGraphicName);
        im.Settings.Size = PlayerSheet.GetScreenSizeMelee(mws.WeaponGraphicName, this.defaultSizeMelee);
        im.OnSettingsTransformed();
      }
    }

    /// <summary>
    /// This method is called when a new melee weapon has been toggled
    /// </summary>
    private void MeleeToggled(MenuItem toggled)
    {
      // The toggled slot's position plus startPosMelees picks the weapon; a locked weapon, or a
      // null profile, leaves gear, toggles and loadout unchanged.
      int itemsId = this.menuItemsMelees.IndexOf(toggled);

      MeleeWeaponSettings mws = this.melees[this.startPosMelees + itemsId];

      // Make sure this melee is unlocked first
      if (CurrentProfile == null || !mws.IsUnlockedBy(CurrentProfile))
      {
        return;
      }

      // Change player gear
      this.gamerCard.SetMelee(mws);

      // Set to correct
      foreach (MenuItem mi in this.menuItemsMelees)
      {
        mi.ToggleItem(mi == toggled);
      }

      // Set player profile
      CurrentProfile.Loadout.Slot1 = (byte)mws.SlotId;
    }

    /// <summary>
    /// Works like UpdateMeleeImages but for hats: the selected slot is matched by list index
    /// against CurrentProfile.Hat, and sizes are based on 85% of the default size.
    /// </summary>
    private void UpdateHatImages()
    {
      for (int i = 0; i < this.imagesHats.Count; ++i)
      {
        HatDef h = PlayerProfile.Hats[this.startPosHats + i];
        bool unl = this.CurrentProfile != null && h.IsUnlockedBy(this.CurrentProfile);

        this.menuItemsHats[i].ToggleItem(this.startPosHats + i == this.CurrentProfile.Hat);

        Image im = this.imagesHats[i];
        im.Tint = unl ? Color.White : Color.Black;
        im.SourceRect = PlayerSheet.GetGraphicRect(h.Graphic);
        im.Settings.Size = PlayerSheet.GetScreenSizeHat(h.Graphic, this.defaultSizeHat * 0.85f);
        im.OnSettingsTransformed();
      }
    }

    /// <summary>
    /// This method is called when a new hat has been toggled
    /// </summary>
    private void HatToggled(MenuItem toggled)
    {
      // The hat is list entry startPosHats + slot; unlike the melee handler, reselecting the
      // current hat changes nothing.
      int itemsId = this.menuItemsHats.IndexOf(toggled);
      int id = this.startPosHats + itemsId;

      HatDef h = PlayerProfile.Hats[id];

      // Make sure this hat is unlocked first
      if (CurrentProfile == null || !h.IsUnlockedBy(CurrentProfile))
      {
        return;
      }

      ushort newHat = (ushort)(this.startPosHats + itemsId);
      if (CurrentProfile.Hat != newHat)
      {
        // Change player profile
        gamerCard.SetHat(h);

        // Set to correct hat
        foreach (MenuItem hi in this.menuItemsHats)
        {
          hi.ToggleItem(hi == toggled);
        }

        CurrentProfile.Hat = newHat;
      }
    }

    public override void Update(float dt)
    {
      base.Update(dt);

      // hack to enable scrolling for mouse/keyboard
      if (menuItemsHats.Contains(CurrentItem))
      {
        // Left and Right move the focused strip by four entries, a full page, and the move
        // handlers clamp the result.
        if (Input.ButtonJustDownMapped(MappedButtonLeft))
        {
          OnHatsMoved(-4);
        } else if (Input.ButtonJustDownMapped(MappedButtonRight))
        {
          OnHatsMoved(4);
        }
      } else if (menuItemsMelees.Contains(CurrentItem))
      {
        if (Input.ButtonJustDownMapped(MappedButtonLeft))
        {
          OnMeleesMoved(-4);
        } else if (Input.ButtonJustDownMapped(MappedButtonRight))
        {
          OnMeleesMoved(4);
        }
      }

      // Back behaves like OK, saving and closing, but only while this screen is topmost.
      if (SquareHeroesGame.Instance.GetTopFocusNonConsoleScreen() == this)
      {
        if (Input.ButtonJustDownMapped(MappedButtonBack))
        {
          OnOK(null);
        }
      }

      // Steam console hack EXPERIMENTAL
      if (Input.ButtonDownGeneric(ButtonGeneric.Guide) ||
          Input.ButtonDownGeneric(ButtonGeneric.Back) ||
          ((Input.ButtonDownGeneric(ButtonGeneric.Start) ||
            Input.ButtonDownGeneric(ButtonGeneric.Select)) &&
           Input.ButtonDownGeneric(ButtonGeneric.LButtonShoulder)))
      {
        // timeHeld counts the current unbroken hold, so after five seconds of holding these
        // combinations the profile is raised to the highest level.
        timeHeld += dt;
        if (timeHeld > 5f)
        {
          // This level check stops the sound and the redraw from repeating on every frame after
          // five seconds; redrawing the melees refreshes their lock tints.
          if (CurrentProfile.Level < PlayerProfile.HighestLevel)
          {
            CurrentProfile.Level = (ushort)PlayerProfile.HighestLevel;
            parentGame.Audio.Play("LevelUp");
            UpdateMeleeImages();
          }
        }
      }
      else
      {
        timeHeld = 0f;
      }
    }
  }
}
