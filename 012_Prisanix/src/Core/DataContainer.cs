/*
 * Wraps one KDataRow and hands the same instance back through GetRawData.
 */
using System;

namespace Prisanix.Core;

[Serializable]
public class DataContainer : IDataContainer
{
	private readonly KDataRow _data;

	public DataContainer(KDataRow data)
	{
		_data = data;
	}

	public KDataRow GetRawData()
	{
		return _data;
	}
}
