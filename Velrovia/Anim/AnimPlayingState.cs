namespace Velrovia.Anim
{
	/// <summary>
	/// Where a clip's current anim is: advancing with updates, held on its frame, or finished (a
	/// non-looping anim that reached its end).
	/// </summary>
	public enum AnimPlayingState
	{
		Playing,
		Paused,
		Ended
	}
}
