/*
 * Identifies a cached service result by its method metadata and the values of its non-result
 * parameters, taken in parameter order when the key is built. Keys are equal when they share the
 * same metadata instance and their values match pair by pair, with two nulls counting as equal.
 */
using Prisanix.Cache;
using Prisanix.Core;
using System;
using System.Collections.Generic;

namespace Prisanix.Services;

public class ServiceResultCacheKey : CacheKey
{
	private readonly ServiceMethodMetadata _metadata;

	private readonly List<object> _noResults = [];

	public ServiceResultCacheKey(MethodContext context, Priority priority) : base(priority)
	{
		_metadata = context.MetaData;
		foreach (var param in _metadata.Params)
		{
			if (!param.IsResult)
				_noResults.Add(context[param.Name].GetValue());
		}
	}

	public ServiceMethodMetadata MethodMetadata => _metadata;

	public override bool Equals(object obj)
	{
		if (obj is ServiceResultCacheKey otherKey &&
			((object)otherKey._metadata == (object)_metadata) &&
			(_noResults.Count == otherKey._noResults.Count))
		{
			for (int i = 0; i < _noResults.Count; i++)
			{
				if (_noResults[i] != null || otherKey._noResults[i] != null)
				{
					if (_noResults[i] == null && otherKey._noResults[i] != null)
						return false;
					if (_noResults[i] != null && otherKey._noResults[i] == null)
						return false;
					if (!_noResults[i].Equals(otherKey._noResults[i]))
						return false;
				}
			}
			return true;
		}
		return false;
	}

	public override int GetHashCode()
	{
		// Hashes on the metadata alone, so calls of one method with different arguments share a
		// hash and are told apart by Equals.
		return _metadata.GetHashCode();
	}
}
