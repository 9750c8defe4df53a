/*
 * Contract for receiving raised events as raw byte arrays.
 */
namespace Prisanix.Remote.Abstractions
{
	public interface IPrisanixServiceCallback
	{
		void RaiseEvent(byte[] data);
	}
}
