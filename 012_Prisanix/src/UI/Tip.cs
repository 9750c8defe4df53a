using System;
using System.Collections.Generic;
using Prisanix.Core;

namespace Prisanix.UI
{
    /// <summary>
    /// Описание подсказки
    /// </summary>
    [Serializable]
    [ParametrizedAlias("Tip")]
    public class Tip: ParametrizedObject
    {
        /// <summary>
        /// Конструктор класса описания подсказки
        /// </summary>
        /// <param name="parameters">Словарь с параметрами</param>
        public Tip(Dictionary<string, object> parameters): base(parameters)
        {
        }

        /// <summary>
        /// Текст подсказки
        /// </summary>
        public string Text
        {
            // Text of the tip, read and written through GetParam and SetParam of the base class.
            get { return GetParam<string>("Text"); }
            set { SetParam("Text", value); }
        }
    }
}
