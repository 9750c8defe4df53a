/*
 * Declares part of MainPage, deriving explicitly from System.Object, with a constructor that only
 * calls the base one.
 */
using CommunityToolkit.Mvvm.Messaging;
using PrisanixPad.Messages;

using Prisanix.UI.Base;
using Prisanix.Data.Core;

using NiL.JS.Statements;
using PrisanixPad.Api;
using Avalonia.Controls;
using Prisanix.Data.Core.Services;
using PrisanixPad.Mapping;

namespace PrisanixPad;

public partial class MainPage : System.Object
{
    public MainPage() : base()
    {
    }
}
