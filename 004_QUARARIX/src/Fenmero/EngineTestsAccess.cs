using System.Runtime.CompilerServices;

// The engine stand-in's tests (tests/QuararixEngine.Tests) build event packets with PackStruct.
[assembly: InternalsVisibleTo("QuararixEngine.Tests")]
