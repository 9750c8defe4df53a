/*
 * Exchange data fetched by id and sent as ExchangeData.
 */
namespace Prisanix.Services
{
	public interface IExchangeService
	{
		ExchangeData GetData(string id);

		void SendData(ExchangeData data);
	}
}
