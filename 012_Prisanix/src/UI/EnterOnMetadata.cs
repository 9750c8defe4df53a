/*
 * Describes an EnterOn event as a control event that also carries a stored Name.
 */
using System;
using System.Collections.Generic;

using Prisanix.Core;
using Prisanix.Metadata.Fields;

namespace Prisanix.UI
{
	/// <summary>
	/// Описание события EnterOn
	/// </summary>
	[Serializable]
	[ParametrizedAlias("EnterOn")]
	public class EnterOnMetadata : ControlEventMetadata
	{
        /// <summary>
        /// Starts the base with a new empty parameter dictionary, then sets EventType to an empty
        /// string.
        /// </summary>
        public EnterOnMetadata()
            : base(new Dictionary<string, object>())
        {
            this.EventType = string.Empty;
        }

		/// <summary>
		/// Имя описания события
		/// </summary>
		public string Name
		{
			get { return GetParameter<string>("Name"); }
			set { SetParameter(value, "Name"); }
		}
	}
}
