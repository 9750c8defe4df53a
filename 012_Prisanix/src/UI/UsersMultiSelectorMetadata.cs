using System;
using Prisanix;
using Prisanix.Core;

namespace Prisanix.UI
{
	/// <summary>
	/// Метаданные элемента управления
	/// выбора нескольких пользователей
	/// </summary>
	[Serializable]
	[ParametrizedAlias("UsersMultiSelector")]
	public class UsersMultiSelectorMetadata : ControlMetadata
	{
        /// <summary>
        /// Выбранные значения
        /// </summary>
        public string Value
        {
            // The selected values are kept as one string parameter under the key "Value"; reads
            // and writes go through the shared parameter store.
            get { return GetParameter<string>(nameof(Value)); }
            set { SetParameter(value, nameof(Value)); }
        }
    }
}
