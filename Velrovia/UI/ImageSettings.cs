namespace Velrovia.UI
{
	/// <summary>
	/// An Image: its texture, stretched over Size (drawn at its own pixel size when Size is zero).
	/// Also the settings of an ImageButton or a ValueBarImage, named by EntityClass.
	/// </summary>
	public class ImageSettings : UIEntitySettings
	{
		public string TextureName;

		public ImageSettings()
		{
			EntityClass = typeof(Image).AssemblyQualifiedName;
		}
	}
}
