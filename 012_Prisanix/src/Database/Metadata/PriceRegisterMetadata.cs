/*
 * Metadata for a price register's view. A MaxDate date field is added ahead of the dimension and
 * resource fields that InitFields copies from the register.
 */
namespace Prisanix.Database.Metadata
{
    using Prisanix.Metadata;
    using Prisanix.Metadata.Fields;

    public class PriceRegisterMetadata : ViewRegisterMetadata
    {
        public PriceRegisterMetadata(RegisterMetadata metadata) : base(metadata)
        {
            var maxDate = new DateTimeField("MaxDate", "MaxDate");
            AddField(maxDate);
            InitFields();
        }
    }
}
