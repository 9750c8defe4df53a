using System.Runtime.CompilerServices;

// The headless tests drive the program's own start classes (ClientContextBootstrap, ClientSession).
[assembly: InternalsVisibleTo("Prisanix.Avalonia.Tests")]
