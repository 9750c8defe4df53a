using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Prisanix.UI.WinForms.Controls.Forms
{
    /// <summary>
    /// Lists the modules of the configuration. Its screen belongs to the next issue. No module
    /// update source is set up here, so CheckModules reports each installed module as installed.
    /// </summary>
    public class ModulesManagerForm : BaseForm
    {
        public enum ModuleState
        {
            Installed,
            CanUpdated
        }

        public class ModuleInfo
        {
            public string Name { get; set; }
            public string Version { get; set; }
            public ModuleState State { get; set; }
        }

        public KAppContext AppContext { get; set; }

        public static Task<List<ModuleInfo>> CheckModules()
        {
            return Task.Run(() => KApp.Context.Modules.InstalledModules
                .Select(m => new ModuleInfo { Name = m.Name, Version = m.Version?.ToString(), State = ModuleState.Installed })
                .ToList());
        }
    }
}
