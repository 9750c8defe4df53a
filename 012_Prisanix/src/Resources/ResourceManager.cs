/*
 * Subclasses list resource names by pattern and supply resource bytes. GetResourceAsStream wraps
 * those bytes in a new MemoryStream.
 */
namespace Prisanix.Resources;

public abstract class ResourceManager
{
    public abstract IEnumerable<string> GetAllResourceNames(string resourceNamePattern);

    public abstract byte[] GetResourceAsBytes(string resourceName);

    public Stream GetResourceAsStream(string resourceName)
    {
        return new MemoryStream(this.GetResourceAsBytes(resourceName));
    }
}
