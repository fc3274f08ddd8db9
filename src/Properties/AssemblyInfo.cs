using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Final.Tests")]
