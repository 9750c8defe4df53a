namespace Prisanix.Core
{
	/// <summary>
	/// Структура для описания названия валюты в форматах:
	/// <list type="number">
	///   <item><description>Рубль, 1046(м)</description></item>
	///   <item><description>Рубля, Рубдля, Рубли, 1046(м)</description></item>
	///   <item><description>Рублей, 355(ж)</description></item>
	/// </list>
	/// </summary>
	public struct CurrencyInfo
	{
		/// <summary>
		/// True when the currency word is masculine, which affects the numeral forms used with it.
		/// </summary>
		public bool Male;

		/// <summary>
		/// One, Two and Five hold the word forms used after counts such as 1, 2–4 and 5 or more.
		/// </summary>
		public string SeniorOne;
		public string SeniorTwo;
		public string SeniorFive;

		public string JuniorOne;
		public string JuniorTwo;
		public string JuniorFive;
	}
}
