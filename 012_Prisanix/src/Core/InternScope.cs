/*
 * Turns on the static KDataRow.UseIntern flag when created and sets it to false on Dispose.
 */
using System;

namespace Prisanix.Core
{
    public class InternScope: IDisposable
    {
        public InternScope()
        {
            KDataRow.UseIntern = true;
        }

        public void Dispose()
        {
            KDataRow.UseIntern = false;
        }
    }
}
