using System.Runtime.CompilerServices;

// The tests and the engine stand-in (stubs/) use the internal protocol classes of Fenmero.
[assembly: InternalsVisibleTo("Quararix.Tests")]
[assembly: InternalsVisibleTo("QuararixEngine")]
