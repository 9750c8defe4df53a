/*
 * Holds an application's name, version, test-build flag and icon resource name as named entries in
 * the parameter store inherited from ParametrizedObject, with each property reading and writing
 * the entry of its own name. The dictionary constructor fills the store from the given parameters
 * and then adds an empty Name when none was supplied, so a description built that way always has a
 * Name entry.
 */
using System;
using System.Collections.Generic;

using Prisanix.Core;

namespace Prisanix.Metadata
{
    /// <summary>
    /// Описание приложения.
    /// </summary>
    [Serializable]
	public class ApplicationDescription : ParametrizedObject
	{
        /// <summary>
        /// Конструктор.
        /// </summary>
        public ApplicationDescription() 
        {
        }

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="parameters"></param>
        public ApplicationDescription(IDictionary<string, object> parameters) : base(parameters)
        {
	        if (!HaveParam(nameof(Name)))
		        Name = string.Empty;
		}

		/// <summary>
		/// Имя приложения.
		/// </summary>
		public string Name
		{
			get => GetParameter<string>(nameof(Name));
			set => SetParameter(value, nameof(Name));
		}

		/// <summary>
		/// Версия приложения.
		/// </summary>
		public string Version
		{
			get => GetParameter<string>(nameof(Version));
			set => SetParameter(value, nameof(Version));
		}

        /// <summary>
        /// Тестовая версия.
        /// </summary>
		public bool TestBuild
		{
			// The module manager compares this flag with GitHubRepo.IsTest to choose repositories,
			// and sends it as the test query value to the catalog.
			get => GetParameter<bool>(nameof(TestBuild));
			set => SetParameter(value, nameof(TestBuild));
		}

        /// <summary>
        /// Иконка приложения.
        /// </summary>
        public string IconResourceName
		{
			get => GetParameter<string>(nameof(IconResourceName));
			set => SetParameter(value, nameof(IconResourceName));
		}
	}
}
