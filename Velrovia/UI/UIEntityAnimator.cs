using System;
using Microsoft.Xna.Framework;
using Velrovia.Entities;

namespace Velrovia.UI
{
	/// <summary>
	/// Moves a UIEntity between its original settings (SettingsOriginal, copied when the
	/// animator is made) and those moved by offset (screen units) with the size times scale, over
	/// duration seconds: towards the offset, or back from it to the original. It writes the
	/// entity's settings each update and lays the entity out from them; OnAnimComplete is raised
	/// at the end. The animator is an entity of the animated entity's screen, active while it runs.
	/// </summary>
	public class UIEntityAnimator : Entity
	{
		public UIEntitySettings SettingsOriginal;

		public Action<UIEntityAnimator> OnAnimComplete;

		readonly UIEntity entity;
		readonly Vector2 offset;
		readonly Vector2 sizeScale;
		readonly float duration;
		readonly bool isToOffsetByDefault;
		readonly bool isSmoothed;

		bool isToOffset;
		float time;

		/// <param name="isToOffsetByDefault">the way StartAnimation() goes</param>
		/// <param name="isSmoothed">eases in and out rather than moving at a steady speed</param>
		public UIEntityAnimator(UIEntity entity, Vector2 offset, Vector2 scale, float duration, bool isToOffsetByDefault, bool isSmoothed)
		{
			this.entity = entity;
			this.offset = offset;
			this.sizeScale = scale;
			this.duration = duration;
			this.isToOffsetByDefault = isToOffsetByDefault;
			this.isSmoothed = isSmoothed;

			SettingsOriginal = (UIEntitySettings)entity.UISettings.Clone();

			Initialize(entity.ParentScreen);
		}

		public void StartAnimation()
		{
			StartAnimation(isToOffsetByDefault);
		}

		/// <summary>
		/// Starts again from the beginning: from the original towards the offset, or back.
		/// </summary>
		public void StartAnimation(bool isToOffset)
		{
			this.isToOffset = isToOffset;
			time = 0;
			Apply(0);
			Activate();
		}

		public override void Update(float dt)
		{
			base.Update(dt);

			time += dt;
			float progress = duration > 0 ? Math.Min(time / duration, 1f) : 1f;
			Apply(progress);

			if (progress >= 1f)
			{
				Deactivate();
				if (OnAnimComplete != null)
				{
					OnAnimComplete(this);
				}
			}
		}

		void Apply(float progress)
		{
			if (isSmoothed)
			{
				progress = MathHelper.SmoothStep(0f, 1f, progress);
			}
			float amount = isToOffset ? progress : 1f - progress;

			UIEntitySettings settings = entity.UISettings;
			settings.Position = SettingsOriginal.Position + offset * amount;
			settings.Size = SettingsOriginal.Size * Vector2.Lerp(Vector2.One, sizeScale, amount);
			settings.Rotation = SettingsOriginal.Rotation;
			entity.OnSettingsTransformed();
		}
	}
}
