/*
 * Shows an animated clip as a UI element, placed and sized in units of screen height measured from
 * the screen centre. Initialize loads the clip, measures its first frame, then runs
 * HandleSettingsChange, which copies settings into the ClipInstance and ends in
 * HandleScreenSizeChange to recompute position and scale. That chain runs again on settings
 * changes, screen resizes and editor drags. Both handlers return early until the base entity is
 * initialised, so ApplySettings before Initialize only stores the settings.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.IO;
using Velrovia.Util;
using Velrovia.Diagnostics;
using Velrovia.Entities;

using Velrovia.Anim;
using Velrovia.Graphics;
using SpriteBatch = Microsoft.Xna.Framework.Graphics.SpriteBatch;

namespace Velrovia.UI
{
	public class UIClip :UIEntity, IDrawable2D, IEditableDiagnosticsProvider
	{
		protected bool isVisible = true;
		
		public UIClipSettings Settings;
		public ClipInstance ClipInstance;
		private Vector2 defaultPixelSize;
		private Vector2 defaultScaleMod;
		private float defaultClipAspect;


		/// <summary>
		/// Applies the base entity settings, then casts the given base settings into the right type
		/// with a helper function and refreshes the clip from them
		/// </summary>
		public override void ApplySettings(EntitySettings settings)
		{
			base.ApplySettings(settings); // do baseEntity settings

			Settings = CastSettings<UIClipSettings>(settings);

			// Before Initialize this returns at once, because defaultPixelSize is not measured
			// yet.
			HandleSettingsChange();
		}

		public override Vector2 Position
		{
			get { return ClipInstance.Position; }
			set { ClipInstance.Position = value; }
		}

		public override Vector2 Origin
		{
			// The ClipInstance origin is kept relative to the clip centre. With a 100x50 clip,
			// setting Origin (50,25) stores (0,0) on the instance.
			get { return ClipInstance.Origin + defaultPixelSize * 0.5f; }
			set { ClipInstance.Origin = value - defaultPixelSize * 0.5f; }
		}

		public override Vector2 Scale
		{
			// defaultScaleMod folds the fitted size into the instance scale. Scale reads One when
			// the clip is sized by Settings.Size.
			get { return ClipInstance.Scale * defaultScaleMod; }
			set { ClipInstance.Scale = value / defaultScaleMod; }
		}

		public float Rotation
		{
			get { return MathHelper.ToDegrees(ClipInstance.Rotation); }
			set { ClipInstance.Rotation = MathHelper.ToRadians(value); }
		}

		public override float RotRadians
		{
			get { return ClipInstance.Rotation; }
			set { ClipInstance.Rotation = value; }
		}

		public bool FlipX
		{
			get { return ClipInstance.FlipX; }
			set { ClipInstance.FlipX = value; }
		}

		public bool FlipY
		{
			get { return ClipInstance.FlipY; }
			set { ClipInstance.FlipY = value; }
		}

		public override bool IsVisible { get { return isVisible; } set { isVisible = value; } }

		public float DrawOrder
		{
			get
			{
				if (ClipInstance != null)
				{
					// Sorts by the Y of the clip's origin point on screen. It returns 0 before a
					// clip is loaded.
					return ClipInstance.Position.Y - ClipInstance.Origin.Y;
				}
				return 0f;
			}
		}


		/// <summary>
		/// Loads the clip, measures its default pixel size from the first animation frame,
		/// then applies our settings and follows screen size changes
		/// </summary>
		/// <param name="parentScreen">the screen that owns this element</param>
		public override void Initialize(GameScreen parentScreen)
		{
			base.Initialize(parentScreen);

			this.LoadClipInstance();
			// Posing the first animation at frame 0 makes ComputeBounds measure that pose. Every
			// later pivot, aspect and fit is based on it.
			ClipInstance.SetCurrentFrame(ClipInstance.Clip.AnimSet.Anims[0], 0);
			Vector2 topLeft, bottomRight;
			ClipInstance.ComputeBounds(out topLeft, out bottomRight);
			defaultPixelSize = bottomRight - topLeft;
			defaultClipAspect = defaultPixelSize.X / defaultPixelSize.Y;

			HandleSettingsChange();

			// Deinitialize removes this handler, so the two calls must stay paired.
			ParentScreen.ParentGame.OnScreenSizeChanged += HandleScreenSizeChange;
		}

		protected virtual void LoadClipInstance()
		{
			// Settings.ClipFile is overwritten with the platform path. Its directory is then
			// passed to clip.Init as the base for the clip's own content.
			Settings.ClipFile = FileUtils.GetCurrentPlatformPath(Settings.ClipFile);
			Clip clip = parentScreen.ParentGame.Content.Load<Clip>(Settings.ClipFile);
			clip.Init(parentScreen.ParentGame.Content, Path.GetDirectoryName(Settings.ClipFile));

			ClipInstance = new ClipInstance(clip);
		}

		public override void Deinitialize()
		{
			base.Deinitialize();
			ParentScreen.ParentGame.OnScreenSizeChanged -= HandleScreenSizeChange;
		}

		private void HandleSettingsChange()
		{
			if (!base.IsInitialized)
			{
				return;
			}

			this.Rotation = Settings.Rotation;
			IsVisible = Settings.Visible;
			FlipX = Settings.FlipX;
			FlipY = Settings.FlipY;
			// Pivot is a fraction of the measured clip size. For example, (0,1) on a 100x50 clip
			// gives Origin (0,50).
			this.Origin = Settings.Pivot * defaultPixelSize;
			
			HandleScreenSizeChange(parentScreen.ParentGame.ScreenWidth, parentScreen.ParentGame.ScreenHeight);
		}

		public override void OnSettingsTransformed()
		{
			this.HandleScreenSizeChange(parentScreen.ParentGame.ScreenWidth, parentScreen.ParentGame.ScreenHeight);
		}

		public override void OnMenuItemSelectionChanged(bool isSelected)
		{
			// nothing to do here since selection isn't affecting us at present...	
		}

		protected virtual void HandleScreenSizeChange(int w, int h)
		{
			if (!base.IsInitialized)
			{
				return;
			}

			// For example, with w=1280, h=720 and Position (0.5,-0.25), the result is (360+640,
			// -180+360) = (1000,180).
			this.Position = h * Settings.Position + new Vector2(w * 0.5f, h * 0.5f);
			// A zero Size means the clip is not fitted, and Settings.Scale is used unchanged.
			if (Settings.Size == Vector2.Zero)
			{
				this.defaultScaleMod = Vector2.One;
				this.Scale = Settings.Scale;
			}
			else
			{
				if (Settings.MaintainClipAspect)
				{
					// This rewrites the stored Size.X from the height. A Size of (any, 0.25) with
					// aspect 2 becomes (0.5, 0.25).
					Settings.Size.X = Settings.Size.Y * defaultClipAspect;
				}
				Vector2 size = Settings.Size * h;
				// For example, a size of 0.25 at h=720 is 180 px. With a clip 90 px high, the
				// instance scale becomes 180/90 = 2.
				this.defaultScaleMod = defaultPixelSize / size; 
				this.Scale = Vector2.One;
			}
		}

		protected override void OnActivate()
		{
			base.OnActivate();

			if (String.IsNullOrEmpty(Settings.DefaultAnim))
			{
				ClipInstance.Play(ClipInstance.Clip.AnimSet.Anims[0], Settings.DefaultAnimLooping, 1f);
			}
			else
			{
				ClipInstance.Play(Settings.DefaultAnim, Settings.DefaultAnimLooping, 1f);
			}
			// Advances the fresh playback by DefaultAnimOffset so it starts partway in.
			ClipInstance.Update(Settings.DefaultAnimOffset);
		}

		public override void Update(float dt)
		{
			ClipInstance.Update(dt); 
			base.Update(dt);
		}

		#region IDrawable implementation
		public virtual void Draw2D(SpriteBatch spriteBatch)
		{
			ClipInstance.Draw(spriteBatch);
		}

		protected int layerID = 0;
		public virtual int LayerID { get { return layerID; } }

		#region Unsupported WidgetEntity functions
		/// <summary>
		/// UIClip has no rectangle, tint or alpha, so any caller reading or writing these gets an
		/// exception.
		/// </summary>
		public override Rectangle DestRect
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public override Color Tint
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public override byte Alpha
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
				throw new NotSupportedException();
			}
		}
		#endregion
		#endregion

		#region IDiagnosticsProvider implementation
		public void DrawDiag(Color colour)
		{
			// The box uses the same top-left rule as the editable points, in settings units before
			// conversion to screen space.
			Vector2 topLeft = Settings.Position - Settings.Pivot * Settings.Size;
			Vector2 rt = UIUtils.ToScreenSpace(topLeft, parentScreen.ParentGame.ScreenAspectRatio);
			Vector2 br = UIUtils.ToScreenSpace(topLeft + Settings.Size, parentScreen.ParentGame.ScreenAspectRatio);

			VectorRenderer.DrawLineScreenSpace(rt.X, rt.Y, br.X, rt.Y, colour);
			VectorRenderer.DrawLineScreenSpace(br.X, rt.Y, br.X, br.Y, colour);
			VectorRenderer.DrawLineScreenSpace(br.X, br.Y, rt.X, br.Y, colour);
			VectorRenderer.DrawLineScreenSpace(rt.X, br.Y, rt.X, rt.Y, colour);
		}

		#endregion

		#region IEditableDiagnosticsProvider implementation
		public virtual bool IsEditable
		{
			get { return true; }
		}

		public int EditablePointCount
		{
			// Point 0 is always Position. The second point, the bottom-right corner, is only
			// offered when Size is set.
			get { return Settings.Size == Vector2.Zero ? 1 : 2; }
		}

		public Vector2 GetEditablePoint(int i)
		{
			if (i == 0)
			{
				return Settings.Position;
			}
			else
			{
				return Settings.Position - Settings.Pivot * Settings.Size + Settings.Size;
			}
		}

		public void SetEditablePoint(int i, Vector2 newPos, bool stillDragging)
		{
			if (i == 0)
			{
				Settings.Position = newPos;
			}
			else
			{
				Vector2 topLeft = newPos;
				// The new size uses the current Size in the pivot term. With Position 0, Pivot
				// 0.5, Size 0.2 and a drag to 0.2, Size becomes 0.3.
				Settings.Size = topLeft - Settings.Position + Settings.Pivot * Settings.Size;
			}
			// Runs again so the clip follows the edited settings on every drag step.
			HandleSettingsChange();
		}

		#endregion
	}
}
