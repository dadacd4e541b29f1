using System.Reflection;
using System.Runtime.CompilerServices;

// The tests reach the network messages and profile parts, which are internal.
[assembly: InternalsVisibleTo("SquareHeroes.Tests")]

// Major.Minor is the game version sent to the server ((Major << 8) | Minor): 1.3 is 259, the
// newest message format the code reads (e-mail in the logon reply, chat count in the statistics).
[assembly: AssemblyVersion("1.3.0.0")]
