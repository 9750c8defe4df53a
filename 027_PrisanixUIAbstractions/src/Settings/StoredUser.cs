/*
 * A parameter bag for one remembered login name and its password, which StoredUserCredentials
 * writes as ConfigPasswordHelper ciphertext.
 */
using System;
using System.Collections.Generic;
using Prisanix.Core;

namespace Prisanix.UI.Abstractions.Settings
{
	[Serializable]
	public class StoredUser : ParametrizedObject
	{
		public StoredUser(Dictionary<string, object?> parameters)
			: base(parameters)
		{
		}

		public string? StoredUserName
		{
			get => GetParam<string>("StoredUserName");
			set => SetParam("StoredUserName", value);
		}

		public string? StoredPassword
		{
			get => GetParam<string>("StoredPassword");
			set => SetParam("StoredPassword", value);
		}
	}
}
