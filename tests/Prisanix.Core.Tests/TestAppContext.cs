/*
 * Supplies an application context for core tests whose resources are an in-memory map from file
 * name to text, and builds AppMetadata from them. The constructor sets the resources, registers
 * the context with KApp, then fills the metadata from this context. The order matters because
 * FillFromContext already reads this context. Only Metadata, Resources, the clock, the server flag
 * and Users give a value; the other services return null. Users is whatever a test assigns to
 * TestUsers. Resource names match wildcard patterns without regard to case, and a resource's text
 * is read back as UTF-8 bytes.
 */
using System.Text;
using System.Text.RegularExpressions;
using Prisanix.Database;
using Prisanix.Events;
using Prisanix.Metadata;
using Prisanix.Modules;
using Prisanix.Resources;
using Prisanix.Services;
using Prisanix.Users;

namespace Prisanix.Core.Tests;

/// <summary>
/// Test double: an application context whose configuration files are held in memory; the
/// metadata is loaded from them the way the server loads its work folders.
/// </summary>
internal sealed class TestAppContext : KAppContext
{
    private readonly AppMetadata _metadata;
    private readonly MemoryResources _resources;

    public TestAppContext(string name, Dictionary<string, string> files)
    {
        Name = name;
        // Set before FillFromContext below, which is handed this context while it is still being
        // built.
        _resources = new MemoryResources(files);
        KApp.AddContext(this);
        _metadata = new AppMetadata(name);
        _metadata.FillFromContext(this);
    }

    /// <summary>
    /// Any list of versions is accepted.
    /// </summary>
    public override bool CheckVersion(string[] versions) => true;
    public override IAppMetadata Metadata => _metadata;
    public override ResourceManager Resources => _resources;
    public override DateTime NowDateTime => DateTime.Now;
    public override bool IsServerContext => true;
    public override ServiceManager Services => null;
    public override DatabaseAccessor Data => null;
    public override DatabaseAccessor DataSecond => null;
    public override Numerator Numerator => null;
    public override Prisanix.Database.Lock Lock => null;
    public override Repository Repository => null;
    public override ModulesManager Modules => null;
    public override EventManager Events => null;
    public override Log.Log Log => null;
    /// <summary>
    /// Null until a test assigns TestUsers.
    /// </summary>
    public override UsersManager Users => TestUsers;
    public UsersManager TestUsers { get; set; }
    public override Configurator Configurator => null;

    private sealed class MemoryResources(Dictionary<string, string> files) : ResourceManager
    {
        public override IEnumerable<string> GetAllResourceNames(string pattern)
        {
            // Only '*' acts as a wildcard, because Escape turns every other special character into
            // a literal. For example, "*.xml" escapes to "\*\.xml", becomes ".*\.xml" and is
            // anchored to "^.*\.xml$".
            var regex = new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase);
            return files.Keys.Where(k => regex.IsMatch(k)).ToList();
        }

        /// <summary>
        /// A name that is not among the keys makes the dictionary indexer throw
        /// KeyNotFoundException.
        /// </summary>
        public override byte[] GetResourceAsBytes(string name) => Encoding.UTF8.GetBytes(files[name]);
    }
}
