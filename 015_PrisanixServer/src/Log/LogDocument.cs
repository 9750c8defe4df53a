/*
 * A named entry in the log settings' document list. Name is stored as a parameter and matched
 * against document object names.
 */
using System;
using Prisanix.Core;

namespace Prisanix.Server.Log;

[Serializable]
public class LogDocument : ParametrizedObject
{
	public LogDocument() {}

	public LogDocument(string name)
		: this()
	{
		Name = name;
	}

	public string Name
	{
		get { return GetParameter<string>(); }
		set { SetParameter(value); }
	}
}
