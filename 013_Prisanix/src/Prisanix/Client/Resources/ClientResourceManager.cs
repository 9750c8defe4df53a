using Prisanix.Resources;

namespace Prisanix.Client.Resources;

/// <summary>
/// Resources (configuration files, report templates, localizations) come from the server's work
/// folders.
/// </summary>
public class ClientResourceManager : ResourceManager
{
    private readonly KClientContext _context;

    public ClientResourceManager(KClientContext context)
    {
        _context = context;
    }

    public override IEnumerable<string> GetAllResourceNames(string resourceNamePattern)
    {
        return _context.Execute(c => c.GetAllResourceNames(resourceNamePattern));
    }

    public override byte[] GetResourceAsBytes(string resourceName)
    {
        return _context.Execute(c => c.GetResourceAsBytes(resourceName));
    }
}
