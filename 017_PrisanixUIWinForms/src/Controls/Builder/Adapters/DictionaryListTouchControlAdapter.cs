/*
 * Wraps a touch dictionary list configured from its metadata, with ProcessChildren turned off. A
 * selection writes the chosen item's Code to ValueProperty and runs the user-defined "Selected"
 * actions. Loading runs the "Load" actions. The FixedCodes property replaces the control's fixed
 * code list. GetUsedServiceMethods reports the data method and optional search method, with empty
 * service names falling back to the form's DefaultServiceName.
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
    public class DictionaryListTouchControlAdapter : ControlAdapter<DictionaryListTouchControlMetadata, DictionaryListTouchControl>
    {
        public DictionaryListTouchControlAdapter(DictionaryListTouchControlMetadata metadata, FormContext context, BaseControlAdapter parent)
            : base(metadata, new DictionaryListTouchControl(), context, parent)
        {
            ProcessChildren = false;

            Control.ProcessMetadata(Metadata);
            // When metadata declares FixedCodes, the control starts with an empty array; real
            // codes arrive later through the FixedCodes property.
            if (Metadata.HaveParam(m => m.FixedCodes))
            {
                Control.FixedCodes = new int[] {};
            }

            // выполнение заданных пользователем действий
            Control.Load += (sender, args) =>
            {
              // Actions run only when an application context exists.
              if (KApp.Context != null)
              {
                TryToDoActions("Load");
              }
            };


            Control.Selected += dict =>
            {
                // Clearing the selection stores null, and "Selected" actions run only for a real
                // item.
                SetPropertyValue(ValueProperty, () => dict?.Code);
                if (dict != null)
                  TryToDoActions("Selected");
            };

            PropertyChanged += (p, v) =>
            {
                // The value must be an IEnumerable<int>, or the cast throws; it is copied into a
                // new list.
                if (p == "FixedCodes")
                    Control.FixedCodes = ((IEnumerable<int>) v).ToList();
                else
                    return false;

                // Other property names return false.
                return true;
            };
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
                    if (GetForm().Root.BaseMetadata is FormMetadata formMetadata)
                        serviceName = formMetadata.DefaultServiceName;
                }

                var method = KApp.Context.Services.GetService(serviceName);
                // A missing service throws, while an unknown method name adds null through
                // FirstOrDefault.
                if (method == null)
                    throw new ApplicationException($"Service '{serviceName}' not found.");
                ServiceMethodMetadata ml = method.MetaData.Methods.FirstOrDefault(

                    m => m.Name == Metadata.MethodName);
                list.Add(ml);

                // The search method is optional and resolves its service name the same way,
                // falling back to the form default.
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
