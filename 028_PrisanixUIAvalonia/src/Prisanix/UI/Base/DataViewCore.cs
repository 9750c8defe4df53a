/*
 * Holds a single static ViewModel reference on DataViewCore, shared by every part of the program
 * that reads it.
 */
using System;
using CommunityToolkit.Mvvm.Input;

using Prisanix.Termin;
using Prisanix.Licensing;
using Prisanix.Data.Core;
using Prisanix.Licensing.Core;
using Prisanix.UI.Utils;
using Prisanix.Data.Core.Utils;
using static Prisanix.UI.Base.Enums;
using static Prisanix.UI.Resource;
using CommunityToolkit.Builders;
using Prisanix.Data.Core.Services;
using Lazy = System.Lazy<Prisanix.Data.Core.AppDesign>;
using NLog;

namespace Prisanix.UI.Base;

public partial class DataViewCore
{
    /// <summary>
    /// Nullable and unset until some code assigns it; each assignment replaces it for all readers.
    /// </summary>
    public static DataViewCore? ViewModel { get; set; }
}
