using Prisanix.Core;
using Prisanix.Metadata.Fields;
using Prisanix.Services;
using System.Linq;

namespace Prisanix.UI
{
    /// <summary>
    /// Parameter context of the form. Can be filled with fixed-type fields and use it in scripts.
    /// If you create a new form context, then it is possible to add System parameters. If you create it based on the old one, 
    /// then system fields will still be copied there, even if they were not explicitly described.
    /// </summary>
    public class FormContext : ExecutionContext
    {
        /// <summary>
        /// Either copies every field and value from an existing context, or creates a fresh one
        /// with three system flags. When a source is given, appContext is ignored.
        /// </summary>
        public FormContext(KAppContext appContext, FormContext sourceContext = null)
        {
            if (sourceContext != null)
            {
                foreach (var field in sourceContext.GetFields())
                    AddProperty(field);
                // Copies values after the fields exist, so the assignments land on the copied
                // properties.
                sourceContext.FillContext(this);
                // Return here so the system flags are not declared a second time over the copied
                // ones.
                return;
            }
            AddProperty(new BooleanField("IsAutoReportPreview", "IsAutoReportPreview") { SystemDefined = true });
            AddProperty(new BooleanField("IsAdmin", "IsAdmin") { SystemDefined = true });
            AddProperty(new BooleanField("IsLicensed", "IsLicensed") { SystemDefined = true });
            // A missing app context counts as licensed. A missing user counts as not admin.
            IsLicensed = appContext == null || appContext.IsLicensed;
            IsAdmin = appContext?.Users?.CurrentUser?.IsAdmin() ?? false;
        }

        /// <summary>
        /// True only for a field that matches the name and is flagged SystemDefined. A user field
        /// with the same name returns false.
        /// </summary>
        public bool IsSystemParam(string paramName)
        {
            return GetFields().Any(f => f.LikeIs(paramName) && f.SystemDefined);
        }

        public bool IsAdmin
        {
            get { return (bool)this["IsAdmin"]; }
            set { this["IsAdmin"] = value; }
        }

        public bool IsLicensed
        {
            get { return (bool)this["IsLicensed"]; }
            set { this["IsLicensed"] = value; }
        }

        public bool IsAutoReportPreview
        {
            get { return (bool)this["IsAutoReportPreview"]; }
            set { this["IsAutoReportPreview"] = value; }
        }
        /// <summary>
        /// Fills only the parameters the method declares. When AcceptFormParams is set, it also
        /// copies every non-system form value. FormName is written last, so it overrides a form
        /// value of the same name.
        /// </summary>
        public void FillMethodContext(MethodContext context, string formName = null)
        {
            // A null context or one without metadata is left untouched.
            if (context?.MetaData == null) return;
            foreach (var param in context.MetaData.Params)
                if (HaveProperty(param.Name)) context[param.Name].SetValue(this[param.Name].GetValue());
            if(context.MetaData.AcceptFormParams)
                foreach (var param in GetProperyNames())
                    if (!IsSystemParam(param))
                        context[param].SetValue(this[param].GetValue());
            // A null or empty formName leaves any FormName already copied in place.
            if (!string.IsNullOrEmpty(formName)) context["FormName"].SetValue(formName);
        }

        /// <summary>
        /// Copies values by name into the target. It assumes the target already has every property
        /// this context has.
        /// </summary>
        public void FillContext(FormContext context)
        {
            foreach (var param in GetProperyNames())
                context[param].SetValue(this[param].GetValue());
        }
    }
}
