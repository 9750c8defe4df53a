/*
 * Wraps a DictionaryList that reads its own setup from the adapter through ProcessMetadata, with
 * ProcessChildren turned off. GetUsedServiceMethods adds the list's data method, and its search
 * method when one is named, to the base list. Each looked-up service name falls back to the form's
 * DefaultServiceName when empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prisanix.Core;
using Prisanix.Services;
using Prisanix.UI;
using Control = System.Windows.Forms.Control;
using Prisanix.UI.WinForms.Controls.CommonControls;
using KApp = Prisanix.KApp;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
    public class DictionaryListControlAdapter : ControlAdapter<DictionaryListControlMetadata, DictionaryList>
    {
        public DictionaryListControlAdapter(DictionaryListControlMetadata metadata, FormContext context, BaseControlAdapter parent)
            : base(metadata, new DictionaryList(), context, parent)
        {
            ProcessChildren = false;

            // The caption is the Label, or the Name when Label is empty.
            Control.Text = (string.IsNullOrEmpty(this.Metadata.Label)
                ? this.Metadata.Name
                : this.Metadata.Label);
            Control.ProcessMetadata(this);
        }

        public override IEnumerable<ServiceMethodMetadata> GetUsedServiceMethods()
        {
            List<ServiceMethodMetadata> list = new List<ServiceMethodMetadata>(base.GetUsedServiceMethods());

            // Without an application context, only the base methods are returned.
            if (KApp.Context != null)
            {
                string serviceName = Metadata.ServiceName;
                if (string.IsNullOrEmpty(serviceName))
                {
                    // The fallback applies only when the form root's metadata is a FormMetadata;
                    // otherwise the name stays empty.
                    if (GetForm().Root.BaseMetadata is FormMetadata formMetadata)
                        serviceName = formMetadata.DefaultServiceName;
                }

                var method = KApp.Context.Services.GetService(serviceName);
                // A missing service throws, but a missing method name makes FirstOrDefault add
                // null to the list.
                if (method == null)
                    throw new ApplicationException($"Service '{serviceName}' not found.");
                ServiceMethodMetadata ml = method.MetaData.Methods.FirstOrDefault(

                    m => m.Name == Metadata.MethodName);
                list.Add(ml);

                // The search method is added only when SearchMethodName is set, and it resolves
                // its own service name the same way.
                if (!string.IsNullOrEmpty(Metadata.SearchMethodName))
                {
                    serviceName = Metadata.SearchServiceName;
                    if (string.IsNullOrEmpty(serviceName))
                    {
                        if (GetForm().Root.BaseMetadata is FormMetadata formMetadata)
                            serviceName = formMetadata.DefaultServiceName;
                    }

                    var searchMethodService = KApp.Context.Services.GetService(serviceName);
                    if (searchMethodService == null)
                        throw new ApplicationException($"Service '{serviceName}' not found.");
                    ml = searchMethodService.MetaData.Methods.FirstOrDefault(

                        m => m.Name == Metadata.SearchMethodName);
                    list.Add(ml);
                }

 


            }

            return list;
        }
    }
}
