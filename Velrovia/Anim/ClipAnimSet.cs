using System.Collections.Generic;
using System.Xml.Serialization;

namespace Velrovia.Anim
{
	/// <summary>
	/// The anims of a clip, found by name; GetNextAnim hands them out in turn.
	/// </summary>
	public class ClipAnimSet
	{
		[XmlElement("Anim")]
		public List<ClipAnim> Anims = new List<ClipAnim>();

		int nextAnim;

		/// <summary>
		/// The anim of that name, or null.
		/// </summary>
		public ClipAnim this[string name]
		{
			get { return Anims.Find(a => a.Name == name); }
		}

		/// <summary>
		/// A set of the named anims found here, in the order named; moved out of this set when
		/// removeFromSet.
		/// </summary>
		public ClipAnimSet CreateSubSet(bool removeFromSet, string[] names)
		{
			ClipAnimSet subSet = new ClipAnimSet();

			foreach (string name in names)
			{
				ClipAnim anim = this[name.Trim()];
				if (anim != null)
				{
					subSet.Anims.Add(anim);
					if (removeFromSet)
					{
						Anims.Remove(anim);
					}
				}
			}

			return subSet;
		}

		/// <summary>
		/// The anims one after another, starting again after the last.
		/// </summary>
		public ClipAnim GetNextAnim()
		{
			ClipAnim anim = Anims[nextAnim % Anims.Count];
			nextAnim = (nextAnim + 1) % Anims.Count;
			return anim;
		}
	}
}
