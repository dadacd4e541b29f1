/*
 * A menu overlay where one profile picks a weapon for each of four slots, showing each choice's
 * picture, name, stats or unlock text, loot cost and ammo cost. Initialize binds named entities
 * and builds a weapon list per slot; LoadObjectSettings keeps untouched clones of the UI settings,
 * so OnActivate can re-place every element by Offset from the originals each time it opens. Option
 * changes cycle the profile's loadout index for a slot, and leaving a slot item or calling
 * ForceReady steps a locked choice back toward index 0. OnReady saves profiles, applies the
 * loadout to this profile's players and closes the screen. CurrentProfile must be set before
 * activation.
 */
using System.Collections.Generic;
using System.Linq;
using Velrovia;
using Velrovia.Entities;
using Velrovia.Inputs;
using Velrovia.UI;
using Microsoft.Xna.Framework;
using SquareHeroes.Entities;
using SquareHeroes.Profile;
using SquareHeroes.Weapons;

namespace SquareHeroes.Menu
{
	public class LoadoutScreen : MenuScreen
	{
		Image hatImage;
		/// <summary>
		/// The weapons of each slot, in the order of PlayerProfile.Weapons; a slot's loadout index
		/// wraps over the count of its list.
		/// </summary>
		Dictionary<WeaponSlot, List<WeaponSettings>> weaponsBySlot = new Dictionary<WeaponSlot, List<WeaponSettings>>(WeaponSlotEqualityComparer.Instance);
		Dictionary<WeaponSlot, Image> weaponImages = new Dictionary<WeaponSlot, Image>(WeaponSlotEqualityComparer.Instance);
		/// <summary>
		/// Design size of the slot images, read before any resize so every slot scales from the
		/// same base.
		/// </summary>
		Vector2 defaultWeaponImageSize;

		public Image NamePlate { get; private set; }
		MenuItem mnuReady;
		MenuOptionItem mnuWeapon1, mnuWeapon2, mnuWeapon3, mnuWeapon4;
		Text txtWeaponName;
		Text txtWeaponInfo;
		Text txtWeaponCost;
		Text txtWeaponAmmo;
		Image imgCoin, imgAmmo;

		public PlayerProfile CurrentProfile;
		public Vector2 Offset;
		public TeamSelectScreen TeamSelectScreen;

		/// <summary>
		/// Kept index-aligned with ObjectSettings, with null for entries that are not UI settings.
		/// </summary>
		List<EntitySettings> backupSettings = new List<EntitySettings>();

		public LoadoutScreen()
		{
			PassDraw = true;
			PassUpdate = true;
			PassInput = true;
		}

		public override void Initialize(Velrovia.VelroviaGame game)
		{
			base.Initialize(game);

			mnuReady = GetEntity<MenuItem>("mnuReady");
			mnuReady.OnItemExecuted = OnReady;

			mnuWeapon1 = GetEntity<MenuOptionItem>("mnuWeapon1");
			mnuWeapon1.OnOptionChanged = OnWeaponChanged;
			mnuWeapon2 = GetEntity<MenuOptionItem>("mnuWeapon2");
			mnuWeapon2.OnOptionChanged = OnWeaponChanged;
			mnuWeapon3 = GetEntity<MenuOptionItem>("mnuWeapon3");
			mnuWeapon3.OnOptionChanged = OnWeaponChanged;
			mnuWeapon4 = GetEntity<MenuOptionItem>("mnuWeapon4");
			mnuWeapon4.OnOptionChanged = OnWeaponChanged;

			txtWeaponName = GetEntity<Text>("txtWeaponName");
			txtWeaponInfo = GetEntity<Text>("txtWeaponInfo");
			txtWeaponCost = GetEntity<Text>("txtWeaponCost");
			txtWeaponAmmo = GetEntity<Text>("txtWeaponAmmo");
			imgCoin = GetEntity<Image>("imgCoin");
			imgAmmo = GetEntity<Image>("imgAmmo");
			NamePlate = GetEntity<Image>("namePlate");

			InitSlotItems(WeaponSlot.Light);
			InitSlotItems(WeaponSlot.Heavy);
			InitSlotItems(WeaponSlot.Explosive);
			InitSlotItems(WeaponSlot.Special);

			hatImage = GetEntity<Image>("hat");

			// Must be read here, before UpdateWeaponSlotGui overwrites Settings.Size.
			defaultWeaponImageSize = weaponImages[WeaponSlot.Light].Settings.Size;
		}

		void InitSlotItems(WeaponSlot slot)
		{
			weaponsBySlot[slot] = PlayerProfile.Weapons.Where(w => w.WeaponSlot == slot).ToList();
			// The image name comes from the slot's byte value, so a slot whose value is 2 uses
			// "weapon2"; the menu item names end in the same digit.
			weaponImages[slot] = GetEntity<Image>("weapon" + (byte)slot);
		}

		protected override void LoadObjectSettings()
		{
			List<EntitySettings> fromData = ((Velrovia.Core.ContentTracker)ParentGame.Content).LoadFromData<List<EntitySettings>>(ObjectSettingsFile);
			ObjectSettings.AddRange(fromData);
			// Walks every entry in ObjectSettings, not just the ones loaded here, so backup
			// indices match ObjectSettings indices.
			foreach (var obj in ObjectSettings)
			{
				UIEntitySettings uiObj = obj as UIEntitySettings;
				if (uiObj == null)
				{
					backupSettings.Add(null);
				}
				else
				{
					// Cloned so moving the live settings never changes the baseline, and repeated
					// activations do not add up offsets.
					backupSettings.Add(uiObj.Clone() as UIEntitySettings);
				}
			}
		}

		protected override void OnActivate()
		{
			// Rebuilds each live UI setting from its clone, shifted by Offset at unit scale,
			// before the base activation runs.
			for (int index = 0; index < backupSettings.Count; index++)
			{
				UIEntitySettings from = backupSettings[index] as UIEntitySettings;
				if (from != null)
				{
					UIEntitySettings to = ObjectSettings[index] as UIEntitySettings;
					from.Transform(to, Vector2.One, Offset);
				}
			}

			base.OnActivate();

			GetEntity<Text>("txtPlayerName").TextValue = CurrentProfile.DisplayName;

			GetEntity<Image>("namePlate").Tint = Velrovia.Util.ColourUtils.AdjustHSV(CurrentProfile.Colour, 1.0f, 1.1f, 1.3f);

			UpdateGuiFromProfile();
		}

		public override void SetSelectedItem(int itemId, MenuInputs direction = MenuInputs.NONE, bool silently = false)
		{
			// CurrentItem is still the item being left here, so leaving a slot that holds a locked
			// weapon snaps it back.
			if (CurrentItem == mnuWeapon1) EnsureSlotValid(WeaponSlot.Light);
			if (CurrentItem == mnuWeapon2) EnsureSlotValid(WeaponSlot.Heavy);
			if (CurrentItem == mnuWeapon3) EnsureSlotValid(WeaponSlot.Explosive);
			if (CurrentItem == mnuWeapon4) EnsureSlotValid(WeaponSlot.Special);
			
			base.SetSelectedItem(itemId, direction);
			
			// Runs after the base call so the text describes the newly selected item.
			UpdateItemNameAndStats();
		}

		/// <summary>
		/// Steps the slot index down by one until the weapon is unlocked or index 0 is reached; at
		/// 0 it stops even if that weapon is locked. With index 3 locked, 2 locked and 1 unlocked,
		/// it ends at 1, then redraws the slot and enables Ready.
		/// </summary>
		void EnsureSlotValid(WeaponSlot slot)
		{
			bool changed = false;
			while (!CurrentProfile.GetCurrentWeaponInSlot(slot).IsUnlockedBy(CurrentProfile))
			{
				int currentIndex = CurrentProfile.Loadout.GetSlotValue(slot);
				if (currentIndex == 0)
					break;

				changed = true;
				--currentIndex;
				CurrentProfile.Loadout.SetSlotValue(slot, currentIndex);
			}

			if (changed)
			{
				UpdateWeaponSlotGui(slot);
				mnuReady.MenuItemEnabled = true;
			}
		}

		private void UpdateGuiFromProfile()
		{
			UpdateWeaponSlotGui(WeaponSlot.Light);
			UpdateWeaponSlotGui(WeaponSlot.Heavy);
			UpdateWeaponSlotGui(WeaponSlot.Explosive);
			UpdateWeaponSlotGui(WeaponSlot.Special);

			UpdateItemNameAndStats();
		}

		private void UpdateItemNameAndStats()
		{
			if (CurrentItem != null && CurrentItem != mnuReady)
			{
				txtWeaponName.IsVisible = true;
				txtWeaponInfo.IsVisible = true;

				int weaponSlot;
				// The slot comes from the last character of the item name, so "mnuWeapon3" gives
				// slot value 3; if it is not a digit, the name and info stay visible with their
				// old text.
				if (int.TryParse(CurrentItem.Name.Substring(CurrentItem.Name.Length - 1), out weaponSlot))
				{
					WeaponSettings currentWeapon = CurrentProfile.GetCurrentWeaponInSlot((WeaponSlot)(byte)weaponSlot);
					txtWeaponName.TextValue = parentGame.Resources.GetString(currentWeapon.WeaponName);

					if (currentWeapon.IsUnlockedBy(CurrentProfile))
					{
						txtWeaponInfo.TextValue = currentWeapon.GetStatsText();
					}
					else
					{
						txtWeaponInfo.TextValue = currentWeapon.GetUnlockText();
					}

					// Cost and coin show only for a slot digit above 0; ammo also needs an
					// AmmoCost above 0.
					txtWeaponCost.IsVisible = weaponSlot > 0;
					imgCoin.IsVisible = weaponSlot > 0;
					if (weaponSlot > 0)
					{
						txtWeaponCost.ClearBuilder();
						txtWeaponCost.AppendNumber(currentWeapon.LootCost);
					}

					imgAmmo.IsVisible = weaponSlot > 0 && currentWeapon.AmmoCost > 0;
					txtWeaponAmmo.IsVisible = imgAmmo.IsVisible;
					if (imgAmmo.IsVisible)
					{
						txtWeaponAmmo.ClearBuilder();
						txtWeaponAmmo.AppendNumber(currentWeapon.AmmoCost);
					}
				}
			}
			else
			{
				txtWeaponName.IsVisible = false;
				txtWeaponInfo.IsVisible = false;
				txtWeaponCost.IsVisible = false;
				txtWeaponAmmo.IsVisible = false;
				imgCoin.IsVisible = false;
				imgAmmo.IsVisible = false;
			}
		}

		private void UpdateWeaponSlotGui(WeaponSlot slot)
		{
			WeaponSettings weapon = CurrentProfile.GetCurrentWeaponInSlot(slot);
			var isUnlocked = CurrentProfile != null && weapon.IsUnlockedBy(CurrentProfile);

			Image weaponImage = weaponImages[slot];
			// A locked weapon is drawn as a black silhouette.
			weaponImage.Tint = isUnlocked ? Color.White : Color.Black;
			weaponImage.SourceRect = PlayerSheet.GetGraphicRect(weapon.WeaponGraphicName);
			// Sized by PlayerSheet to 90% of the default image size, then OnSettingsTransformed
			// applies the changed settings.
			weaponImage.Settings.Size = PlayerSheet.GetScreenSizeWeapon(
				weapon.WeaponGraphicName, defaultWeaponImageSize * 0.9f);
			weaponImage.OnSettingsTransformed();
		}

		/// <summary>
		/// Makes all four slots valid, then readies with no menu item.
		/// </summary>
		internal void ForceReady()
		{
			EnsureSlotValid(WeaponSlot.Light);
			EnsureSlotValid(WeaponSlot.Heavy);
			EnsureSlotValid(WeaponSlot.Explosive);
			EnsureSlotValid(WeaponSlot.Special);

			OnReady(null);
		}

		void OnReady(MenuItem obj)
		{
			SquareHeroesGame.Instance.PersistPlayerProfiles();

			if (SquareHeroesGame.Instance.CurrentLevel != null)
			{
				foreach (var player in SquareHeroesGame.Instance.CurrentLevel.AllPlayers)
				{
					// Matched by reference, so only players holding this very profile object get
					// the changes.
					if (player.Profile == CurrentProfile)
					{
						player.ApplyLoadoutChanges();

						if (GameStatus.Instance.IsNetworkGame)
						{
							Network.SendLoadoutChanged(player);
						}
					}
				}
			}

			Deactivate();
		}

		bool OnHatChanged(MenuOptionItem item, bool increment)
		{
			int hat = CurrentProfile.Hat;
			hat += (increment ? 1 : -1) + PlayerProfile.Hats.Count;
			hat = hat % PlayerProfile.Hats.Count;

			CurrentProfile.Hat = (ushort)hat;
			UpdateItemNameAndStats();

			return true;
		}

		bool OnWeaponChanged(MenuOptionItem item, bool increment)
		{
			WeaponSlot weaponSlot = (WeaponSlot)(byte)int.Parse(item.Name.Substring(item.Name.Length - 1));
			List<WeaponSettings> settings = weaponsBySlot[weaponSlot];

			int currentIndex = CurrentProfile.Loadout.GetSlotValue(weaponSlot);
			// Adding Count before the modulo keeps the result non-negative: with 5 weapons,
			// decrementing from 0 gives (0 - 1 + 5) % 5 = 4, and incrementing from 4 gives (4 + 1
			// + 5) % 5 = 0.
			currentIndex += (increment ? 1 : -1) + settings.Count;
			currentIndex = currentIndex % settings.Count;

			CurrentProfile.Loadout.SetSlotValue(weaponSlot, currentIndex);
			UpdateWeaponSlotGui(weaponSlot);
			UpdateItemNameAndStats();

			return true;
		}

		public override void Update(float dt)
		{
			base.Update(dt);
		}
	}
}
