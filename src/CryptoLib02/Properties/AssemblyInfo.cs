using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("vSign")]
[assembly: InternalsVisibleTo("CryptoLib02.Tests")]
