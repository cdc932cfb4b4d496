using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("PyActivityDoc.Tests")]
