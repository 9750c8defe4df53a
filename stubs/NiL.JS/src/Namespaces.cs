// Stand-in for NiL.JS (not served on NuGet): namespaces the callers import without using any type of them.
namespace NiL.JS
{
	internal static class NamespaceMarker
	{
	}
}

namespace NiL.JS.Statements
{
	internal static class NamespaceMarker
	{
	}
}
