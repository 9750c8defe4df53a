/*
 * Holds a sentinel object whose only meaning is its unique reference.
 */
namespace Prisanix.Metadata.Fields
{
    public static class EmptyValue
    {
        static EmptyValue()
        {
            Value = new object();
        }

        public static object Value { get; set; }
    }
}
