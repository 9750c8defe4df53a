using System.Collections.Generic;

namespace Prisanix.UI.WinForms.GridView
{
    public class ColumnsCollection : List<BaseColumn>
    {
    }
}
