using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.Xna.Framework.GamerServices
{
    /// <summary>
    /// A read only collection of gamers; only this layer adds and removes them.
    /// </summary>
    public class GamerCollection<T> : ReadOnlyCollection<T> where T : Gamer
    {
        internal GamerCollection() : base(new List<T>()) { }

        internal GamerCollection(List<T> gamers) : base(gamers) { }

        internal void AddGamer(T gamer)
        {
            this.Items.Add(gamer);
        }

        internal void RemoveGamer(T gamer)
        {
            this.Items.Remove(gamer);
        }

        internal void RemoveGamerAt(int index)
        {
            this.Items.RemoveAt(index);
        }
    }
}
