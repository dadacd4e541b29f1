namespace Velrovia.UI
{
	/// <summary>
	/// How TextElement breaks lines: Normal breaks at spaces only; HoldWordsTogether may break
	/// between any two characters (text without spaces, such as Japanese) but keeps runs of letters
	/// and digits together, and wraps every text that has a width.
	/// </summary>
	public enum WrapTechnique
	{
		Normal,
		HoldWordsTogether
	}
}
