/*
 * Plain data holder pairing a parameter name with a Type and a length.
 */
using System;

namespace Prisanix.Database
{
    public class ParameterHint
    {
        public string Parameter { get; set; }

        public Type Type { get; set; }

        public int Length { get; set; }
    }
}
