/*
 * Reports application, OS, assembly, connection, culture, device and module details through
 * WebApi, but only in a server context, then passes the form and flag to the next handler in the
 * chain. Outside a server context nothing is sent and the chain still continues.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

using Prisanix.Core;
using Prisanix.UI.WinForms.Controls.Devices;
using System.Linq;

namespace Prisanix.UI.WinForms.Controls.StartEndChainProcessor
{
    public class SendStartInfoHandler : Handler
    {
        public override void HandleRequest(Form form, bool isStart)
        {
            // The early return stops the successor from being called a second time at the end of
            // the method.
            if (!KApp.Context.IsServerContext)
            {
                TryDoSuccessor(form, isStart);
                return;
            }

            // This version comes from the executing assembly's file on disk, separate from the
            // metadata Version sent below.
            string assemblyVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;

            WebApi webService = new WebApi();
            // The stat type depends on the "first" command-line argument, not on isStart: with
            // isStart true and no "first" argument, Final is sent.
            webService.SendStatInfo(Utils.HaveCommandLineArgument("first") ? WebApi.StatType.Start : WebApi.StatType.Final,
                new
                {
                    Application = KApp.Context?.Metadata?.AppDescription?.Name,
                    Version = KApp.Context?.Metadata?.AppDescription?.Version,
                    OsData = Environment.OSVersion.ToString(),
                    DllVersion = assemblyVersion,
                    Connection = KApp.Context?.ConnectionInfo,
                    UICulture = KApp.Context.Users.CurrentUser.UICulture,
                    PrintCulture = KApp.Context.Users.CurrentUser.PrintCulture,
                    Devices = DeviceManager.Instance.DevicesInformation.Select(d => d.Config).ToArray(),
                    Modules = KApp.Context.Modules.InstalledModules.Select(m => new { m.Name, m.Version }).ToArray(),
                });

            // The successor runs only after SendStatInfo returns, because nothing here catches an
            // exception from the send.
            TryDoSuccessor(form, isStart);
        }
    }
}
