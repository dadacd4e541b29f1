using System.Runtime.CompilerServices;

// The tests reach the network messages and profile parts, which are internal.
[assembly: InternalsVisibleTo("SquareHeroes.Tests")]
