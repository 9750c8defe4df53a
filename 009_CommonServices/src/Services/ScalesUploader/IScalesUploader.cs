using System.Collections.Generic;

namespace CommonServices.Services.ScalesUploader
{
	/// <summary>
	/// Выгрузка товаров на весы
	/// </summary>
	public interface IScalesUploader
	{
		/// <summary>
		/// Метод выгрузки товаров.
		/// </summary>
		/// <param name="ipAddressPort">Ip-адрес и порт, на который выгружаются товары.</param>
		/// <param name="products">Коллекция товаров для выгрузки.</param>
		/// <param name="barcodePrefix">Префикс штрихкода.</param>
		void UploadProducts(
			string ipAddressPort,
			IEnumerable<Product> products,
			byte barcodePrefix);

		/// <summary>
		/// Метод выгрузки наименования реального магазина.
		/// </summary>
		/// <param name="ipAddressPort">Ip-адрес и порт, на который выгружается заголовок магазина.</param>
		/// <param name="shopName">Наименование реального магазина.</param>
		void UploadShopName(
			string ipAddressPort,
			string shopName);
	}
}
