// -- FILE ------------------------------------------------------------------
// name       : Site.cs
// project    : Product
// created    : 2025-10-16
// language   : c#
// ---------------------------------------------------------------------------

using Prisanix.Licensing;
using Prisanix.Licensing.Core;
using Prisanix.Licensing.SAAS;
using Prisanix.UI.Utils;
using System;
using System.Collections.Generic;
using System.Media;
using System.Security.Cryptography;
using System.Text.Json;
using Windows.ApplicationModel;
using Prisanix.Data.Core;

namespace Prisanix.UI.Base;

/// <summary>
/// Marked obsolete, so any use of this class produces a compiler warning.
/// </summary>
[Obsolete]
public class SitesCore
{
    /// <summary>
    /// A plain flag; nothing in this class sets or reads it.
    /// </summary>
    public bool IsChanged { get; set; }
    public SitesRow? DataSource { get; set; }
    public SiteDto? DataContext { get; set; }
    /// <summary>
    /// Both each list and its entries may be null.
    /// </summary>
    public List<ModuleDto?>? Modules { get; set; }
    public List<DashboardDto?>? Dashboards { get; set; }
    public List<LoginScreenDto?>? LoginScreens { get; set; }
    public List<SettingDto?>? Settings { get; set; }
    public List<ProfileDto?>? Profiles { get; set; }

    /// <summary>
    /// Leaves every property at its default: null references and IsChanged false.
    /// </summary>
    public SitesCore()
    {
    }
}
