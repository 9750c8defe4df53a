/*
 * Contract for running a caller-supplied function against a remote service facade and returning
 * its result.
 */
using System;

namespace Prisanix.Remote.Abstractions
{
	public interface IPrisanixRemoteConnection
	{
		TResult Execute<TResult>(Func<IPrisanixServiceFacade, TResult> action, bool isReconnect = false);
	}
}
