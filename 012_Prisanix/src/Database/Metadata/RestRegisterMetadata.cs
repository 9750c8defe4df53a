/*
 * Metadata for a rest register's view, holding only the fields that InitFields copies from the
 * register.
 */
namespace Prisanix.Database.Metadata
{
    using Prisanix.Metadata;

    public class RestRegisterMetadata : ViewRegisterMetadata
    {
        public RestRegisterMetadata(RegisterMetadata metadata) : base(metadata)
        {
            InitFields();
        }
    }
}
