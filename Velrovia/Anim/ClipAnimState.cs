using System;

namespace Velrovia.Anim
{
	/// <summary>
	/// The anim a ClipInstance is playing (its CurrentAnim): how far in, how fast, whether it
	/// loops, and whether it is playing, held or ended. Durations are in seconds of updates, so
	/// they follow SpeedModifier.
	/// </summary>
	public class ClipAnimState
	{
		readonly ClipInstance instance;

		float time;

		public ClipAnim Anim { get; private set; }

		public bool IsLooping;

		public float SpeedModifier = 1;

		public AnimPlayingState PlayingState;

		internal ClipAnimState(ClipInstance instance)
		{
			this.instance = instance;
		}

		public float DurationInSeconds
		{
			get { return Anim.DurationInSeconds / SpeedModifier; }
		}

		public float DurationInSecondsRemaining
		{
			get { return (Anim.DurationInSeconds - time) / SpeedModifier; }
		}

		internal void Start(ClipAnim anim, bool looping, float speed)
		{
			Anim = anim;
			IsLooping = looping;
			SpeedModifier = speed;
			time = 0;
			PlayingState = AnimPlayingState.Playing;
		}

		/// <summary>
		/// Shows that frame of the anim at once and holds it there.
		/// </summary>
		public void SetCurrentFrame(ClipAnim anim, int frame)
		{
			Anim = anim;
			time = frame / anim.FrameRate;
			PlayingState = AnimPlayingState.Paused;
			Apply();
		}

		/// <summary>
		/// Shows the last frame at once; the anim has ended.
		/// </summary>
		public void SkipToEnd()
		{
			time = Anim.DurationInSeconds;
			PlayingState = AnimPlayingState.Ended;
			Apply();
		}

		/// <summary>
		/// Shows the anim at that proportion (0 to 1) of its length.
		/// </summary>
		internal void SetRelativeTime(float proportion)
		{
			time = proportion * Anim.DurationInSeconds;
			Apply();
		}

		/// <summary>
		/// Advances a playing anim and shows its frame; a held or ended anim leaves the joints as
		/// they are.
		/// </summary>
		internal void Update(float dt)
		{
			if (Anim == null || PlayingState != AnimPlayingState.Playing)
			{
				return;
			}

			float duration = Anim.DurationInSeconds;
			time += dt * SpeedModifier;

			if (time >= duration)
			{
				if (IsLooping)
				{
					time %= duration;
				}
				else
				{
					time = duration;
					PlayingState = AnimPlayingState.Ended;
				}
			}

			Apply();
		}

		void Apply()
		{
			int frame = Math.Min((int)(time * Anim.FrameRate), Anim.FrameCount - 1);
			Anim.Apply(instance, frame);
		}
	}
}
