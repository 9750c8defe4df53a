/*
 * Contract for a server that exposes a service facade on a host and port.
 */
namespace Prisanix.Remote.Abstractions
{
	public interface IPrisanixRemoteHost
	{
		bool IsRunning { get; }
		string EndpointDescription { get; }

		void Start(string host, int port, IPrisanixServiceFacade service);

		void Stop();
	}
}
