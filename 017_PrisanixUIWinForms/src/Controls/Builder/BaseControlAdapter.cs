/*
 * Abstract base for adapters that tie control metadata to a WinForms component. Derived classes
 * implement the actions run on events, the service calls, and the passing of parameters between
 * form contexts. Adapters link into a tree through Parent and Children. Static helpers classify
 * raw metadata values as parameter references or expressions. IndicatorsCount is a process-wide
 * counter that AsyncFormRequest raises and lowers as it shows and hides indicators.
 */
using Prisanix.Core;
using Prisanix.Services;
using Prisanix.UI.WinForms.Controls.Forms;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Prisanix.UI.WinForms.Controls.Builder
{
    public abstract class BaseControlAdapter
    {
        /// <summary>
        /// Metadata of the adapter
        /// </summary>
        public Prisanix.UI.ControlMetadata BaseMetadata { get; protected set; }
		/// <summary>
		/// Child adapters
		/// </summary>
		public IList<BaseControlAdapter> Children { get; protected set; }
		/// <summary>
		/// Use this value as a sign that adapter needs to 
		/// process its child adapters. You'll have to implement
		/// it for each adapter separately.
		/// </summary>
		public bool ProcessChildren { get; protected set; }
		/// <summary>
		/// Parent adapter. Used for Children
		/// </summary>
		public BaseControlAdapter Parent { get; protected set; }
        public FormContext FormContext { get; protected set; }

        protected BaseControlAdapter()
        {

        }

        public abstract bool DoActions(IEnumerable<Prisanix.UI.ActionMetadata> actions, bool async, BaseForm baseForm);
        public abstract bool DoActions(IEnumerable<Prisanix.UI.ActionMetadata> actions, bool async, BaseForm baseForm, Action success, Action failed);
        public abstract bool DoServiceAction(ServiceActionMetadata serviceAction, IEnumerable<Prisanix.UI.ActionMetadata> actions, bool async, BaseForm baseForm, Action success, Action failed);
        public abstract bool TryToDoActions(string eventType, bool async = true, BaseForm baseForm = null);
        /// <summary>
        /// A call with only an event type binds here, because C# prefers overloads that need no
        /// default arguments; it forwards to the abstract two-argument overload.
        /// </summary>
        public bool TryToDoActions(string eventType) => TryToDoActions(eventType, true);
        public abstract bool TryToDoActions(string eventType, bool async);
        public abstract bool RaiseCreate();

        public abstract IEnumerable<ServiceMethodMetadata> GetUsedServiceMethods();
        public abstract Component GetContainer();
        public abstract Component GetControl();
        public abstract bool IsRequired();
        public abstract bool IsEmpty();

        public abstract object GetValueOrRunExpression(object param);

        /// <summary>
        /// Returns form of the adapter. If adapter doesn't have the form, method checks adapter's parents
        /// </summary>
        public abstract BaseForm GetForm();

        public abstract FormContext ProcessTranslations(IEnumerable<ParamTranslationMetadata> translations, FormContext targetContext = null);

        public abstract void ProcessParams(ExecutionContext context, IEnumerable<Prisanix.UI.ServiceParamMetadata> parameters);
        public abstract object RunExpression(string expression);

        public static string NormalizeParamName(string param) => Utils.NormalizeParamName(param);

        /// <summary>
        /// Raised by AsyncFormRequest.ShowIndicator and lowered by HideIndicator, so with balanced
        /// calls a nonzero value means some form has an indicator up.
        /// </summary>
        public static int IndicatorsCount { get; set; }

        public static bool DataIsParameter(object value)
        {
            if (value is string str)
            {
                if (str.Length > 2 && str.StartsWith("[") && str.EndsWith("]")) return true;
                if (str.Length > 2 && str.StartsWith("@")) return true;
            }

            return false;
        }

        /// <summary>
        /// True for any string starting with "=", including "=" alone; null and non-strings give
        /// false.
        /// </summary>
        public static bool DataIsExpression(object value)
        {
            if (value is string str && str.StartsWith("=")) return true;
            return false;
        }

        protected bool PermissionDisabled { get; set; }
        protected bool PermissionReadOnly { get; set; }

        public bool SkipParamChanged { get; set; }

        /// <summary>
        /// Does nothing here; derived adapters may override it.
        /// </summary>
        public virtual void ProcessPermissions()
        {
        }
    }
}
