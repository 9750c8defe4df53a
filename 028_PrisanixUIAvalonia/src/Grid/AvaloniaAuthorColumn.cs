/*
 * Text column that shows a user's name in place of the Guid user code stored in the cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.UI.Abstractions.Grid;
using Prisanix.Users;

namespace Prisanix.UI.Avalonia.Grid;

/// <summary>
/// Column that resolves <see cref="User.Code"/> (Guid)
/// to <see cref="User.Name"/> using the application's user list.
/// </summary>
public sealed class AvaloniaAuthorColumn : AvaloniaTextColumn
{
    /// <summary>
    /// Built once, on first use after the application's user list is available, then reused for
    /// every row; until then each call retries and cells stay empty.
    /// </summary>
    private Dictionary<Guid, string>? _lookup;

    public override string ConvertDataToString(int row, IGridDataSource dataSource)
    {
        EnsureLookup();
        var code = GetData(row, dataSource)!;
        Guid userCode = DataConverter.ToGuid(code);
        // A code with no matching user yields an empty string.
        return (_lookup != null && _lookup.TryGetValue(userCode, out var name))
            ? name ?? string.Empty
            : string.Empty;
    }

    private void EnsureLookup()
    {
        if (_lookup != null) return;
        if (KApp.Context?.Users?.Users is not { } users) return;
        _lookup = users.ToDictionary(u => u.Code, u => u.Name ?? string.Empty);
    }
}
