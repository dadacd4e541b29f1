using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Represents a strongly typed and read only collection of AvailableNetworkSession objects on the search result.
    /// </summary>
    public sealed class AvailableNetworkSessionCollection : ReadOnlyCollection<AvailableNetworkSession>
    {

        /// <summary>
        /// Whether the user can seek for more AvailableNetworkSessions if the response is truncated
        /// </summary>
        public bool IsMore { get; internal set; }

        /// <summary>
        /// Starts with an empty list so search results can be appended one at a time through Add.
        /// </summary>
        internal AvailableNetworkSessionCollection() : base(new List<AvailableNetworkSession>()) { }


        internal AvailableNetworkSessionCollection(IList<AvailableNetworkSession> list) : base(list) { }


        /// <summary>
        /// Writes through the protected Items list because the public surface of the collection is
        /// read only.
        /// </summary>
        internal void Add(AvailableNetworkSession item)
        {
            this.Items.Add(item);
        }
    }
}
