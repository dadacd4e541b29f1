using System.IO;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Velrovia.Anim
{
	/// <summary>
	/// The part of a texture a joint draws: Texture is the image file beside the clip's data file,
	/// X, Y, Width, Height its rectangle in pixels and OriginX, OriginY the point of the rectangle
	/// that sits on the joint. No Texture means nothing is drawn.
	/// </summary>
	public class ClipImage
	{
		[XmlAttribute]
		public string Texture;

		[XmlAttribute]
		public int X;

		[XmlAttribute]
		public int Y;

		[XmlAttribute]
		public int Width;

		[XmlAttribute]
		public int Height;

		[XmlAttribute]
		public float OriginX;

		[XmlAttribute]
		public float OriginY;

		[XmlIgnore]
		public Texture2D LoadedTexture;

		internal void Load(ContentManager content, string directory)
		{
			if (!string.IsNullOrEmpty(Texture))
			{
				LoadedTexture = content.Load<Texture2D>(Path.Combine(directory, Texture));
			}
		}
	}
}
