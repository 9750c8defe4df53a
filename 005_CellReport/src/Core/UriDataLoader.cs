/*
 * Loads bytes from a URI-like string by its scheme prefix. Resource names go to the injected
 * ResourceGetter, file paths are searched in several places, and HTTP addresses are fetched
 * synchronously.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;

namespace CellReport.Core
{
    public class UriDataLoader
    {
        private readonly ResourceGetter _getResource;

        public UriDataLoader(ResourceGetter getResource)
        {
            _getResource = getResource ?? throw new ArgumentNullException(nameof(getResource));
        }

        public byte[] Load(string uri)
        {
            if (string.IsNullOrEmpty(uri))
                return null;

            // Any exception from the chosen loader is swallowed and reported as null, the same
            // result as an empty or unrecognised uri.
            try
            {
                if (uri.StartsWith("RESOURCE", StringComparison.OrdinalIgnoreCase))
                {
                    // Everything after the first "://" is passed on as the resource name.
                    var resourceName = uri.Substring(uri.IndexOf("://", StringComparison.Ordinal) + 3);
                    return _getResource(resourceName);
                }

                if (uri.StartsWith("FILE", StringComparison.OrdinalIgnoreCase))
                    return LoadFileUri(uri);

                // The prefix check also matches https addresses.
                if (uri.StartsWith("HTTP", StringComparison.OrdinalIgnoreCase))
                    return LoadHttpUri(uri);

                return null;
            }
            catch
            {
                return null;
            }
        }

        private static byte[] LoadFileUri(string uri)
        {
            // Search order: FileResolver first, then the path as given, then just the file name in
            // the current directory, then the file name beside the executing assembly.
            var path = uri.Substring(uri.IndexOf("://", StringComparison.Ordinal) + 3);

            var resolved = FileResolver.Resolve(path);
            if (resolved != null)
                return resolved;

            if (File.Exists(path))
                return File.ReadAllBytes(path);

            var fileName = Path.GetFileName(path);
            if (File.Exists(fileName))
                return File.ReadAllBytes(fileName);

            var besideAssembly = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), fileName);
            if (File.Exists(besideAssembly))
                return File.ReadAllBytes(besideAssembly);

            return null;
        }

        private static byte[] LoadHttpUri(string uri)
        {
            using (var client = new HttpClient())
            {
                var response = client.GetAsync(uri).GetAwaiter().GetResult();
                // A non-success status gives an empty array, while a network failure throws and
                // Load turns it into null.
                if (!response.IsSuccessStatusCode)
                    return Array.Empty<byte>();

                return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            }
        }
    }
}
