/*
 * Builds session descriptors made of a fresh Guid plus S3 settings read from the constants, and
 * serializes them to JSON as the session id string. UploadDictionaries assembles goods with name,
 * unit, sale price and current rest, plus all non-deleted barcodes. It sends this data through
 * IExchangeService under the descriptor's Id, with type "Goods" and version "1". GetSetOfGoods
 * takes the same JSON string back, reads exchange data under its Id, and accepts only data of type
 * "Set", version "1". The Id inside the JSON string is therefore the key shared between sending
 * and reading.
 */
using CommonBase;
using Prisanix;
using Prisanix.Core;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CommonServices.Services
{
	/// <summary>
	/// The whole object is serialized as the session id string, but GetSetOfGoods reads only Id
	/// back from it.
	/// </summary>
	public class SessionDto
	{
		public string Id { get; set; }
		public string S3Url { get; set; }
		public string S3AccessKey { get; set; }
		public string S3SecretKey { get; set; }
		public string S3Token { get; set; }
		public string S3Region { get; set; }
		public string S3BacketName { get; set; }
	}

	[Service]
	public class MobileTerminalService : BaseService
	{
		/// <summary>
		/// Each call creates a new Guid, so every upload or id request starts a distinct exchange
		/// key.
		/// </summary>
		public SessionDto GenerateSessionDto()
		{
			var constants = AppContext.Repository.GetConstants();

			SessionDto sessionDto = new SessionDto
			{
				Id = Guid.NewGuid().ToString(),
				S3Url = constants.S3Url,
				S3AccessKey = constants.S3AccessKey,
				S3SecretKey = constants.S3SecretKey,
				S3Token = constants.S3Token,
				S3Region = constants.S3Region,
				S3BacketName = constants.S3BacketName
			};
			return sessionDto;
		}

		[ServiceMethod]
		public void GenerateSessionId(out string sessionId)
		{
			// Returns the full JSON descriptor, not just the Guid.
			sessionId = JsonConvert.SerializeObject(GenerateSessionDto());
		}
		private Dictionary<int, decimal> GetPrices(IEnumerable<int> goods)
		{
			// Calls GetSalePrices on the Prices service with the codes in Goods. NoCache is set on
			// the context before Invoke, and the Result is read as a code-to-price dictionary.
			var svcContext = AppContext.Services["Prices"].CreateContext("GetSalePrices", new
			{
				Goods = goods
			});
			svcContext.NoCache = true;
			svcContext = AppContext.Services["Prices"].Invoke(svcContext);

			return (Dictionary<int, decimal>)svcContext["Result"].GetValue();
		}

		private decimal GetPrice(Dictionary<int, decimal> prices, int goodCode)
		{
			// Goods without a price are sent with price 0.
			if (prices.TryGetValue(goodCode, out decimal price))
				return price;
			return 0M;
		}

		[ServiceMethod]
		public void UploadDictionaries(out string sessionId, out bool showSessionId, IEnumerable<int> goods, IEnumerable<int> stores)
		{
			showSessionId = true;
			var sessionDto = GenerateSessionDto();
			sessionId = JsonConvert.SerializeObject(sessionDto);
			// Sums quantity per good across stores as of the current time. The optional filters
			// below narrow it by good and by store.
			var q0 = CreateRestQuery("Остатки товаров")
				.Select("Товар")
				.Sum("Количество")
				.OnDate(AppContext.NowDateTime);
			var q1 = QueryHelper.WhereDictNotDeleted(QueryHelper.WhereDictIsNotGroup(new QueryCriteria("Товары")));
			// The goods filter applies to both the dictionary query and the rest query. The stores
			// filter applies only to rests.
			if (!goods.IsNullOrEmpty())
			{
				q1.WhereIn("Код", QueryHelper.GetAllCodes(AppContext, "Товары", goods));
				q0.WhereIn("Товар", QueryHelper.GetAllCodes(AppContext, "Товары", goods));
			}
			if (!stores.IsNullOrEmpty())
			{
				q0.WhereIn("Склад", QueryHelper.GetAllCodes(AppContext, "Склады", stores));
			}
			ExchangeData sessionData = new ExchangeData
			{
				Id = sessionDto.Id,
				Type = "Goods",
				Version = "1"
			};
			// Each row's current object is read as a dictionary item, and its unit reference is
			// sent as its string form.
			var allGoods = ExecuteQuery(q1).AsEnumerable().Select(r => (DictionaryObject)r.GetCurrent()).Select(g => new
			{
				Id = g.Code,
				Name = g.Name,
				Unit = g["Единица измерения"].ToString()
			}).ToArray();
			var result = ExecuteQuery(q0);
			var restDictionary = result.AsEnumerable().ToDictionary(r => (int)r["Товар"], r => (decimal)r["Количество"]);
			var prices = GetPrices(allGoods.Select(g => g.Id));
			var data = new Data();
			// Goods missing from the rest query are sent with rest 0. The projection is enumerated
			// when the data is serialized below.
			data.Goods = allGoods.Select(g => new { g.Id, g.Name, g.Unit, Price = GetPrice(prices, g.Id), Rest = GetRest(restDictionary, g.Id) });
			// Barcodes are queried without the goods filter, so every non-deleted barcode is sent.
			q1 = QueryHelper.WhereDictNotDeleted(new QueryCriteria("Штрихкоды"));
			var allBarcodes = AppContext.Repository.ExecuteQuery(q1).AsEnumerable().Select(r => (DictionaryObject)r.GetCurrent()).Select(g => new
			{
				Id = g.Code,
				Name = g.Name,
				Owner = (int)g["Owner"]
			}).ToArray();
			data.Barcodes = allBarcodes;

			// The payload is JSON nested inside the exchange record, with Goods and Barcodes as
			// its top-level properties.
			sessionData.Data = JsonConvert.SerializeObject(data);
			AppContext.Services.GetService<IExchangeService>().SendData(sessionData);
		}
		private decimal GetRest(Dictionary<int, decimal> restResult, int goodCode)
		{
			if (restResult.TryGetValue(goodCode, out decimal rest)) return rest;
			return 0M;
		}
		[ServiceMethod]
		public List<Tuple<int, decimal>> GetSetOfGoods(string id)
		{
			// Expects the JSON produced by GenerateSessionId or UploadDictionaries. Only its Id is
			// used to fetch the exchange data.
			var sessionDto = JsonConvert.DeserializeObject<SessionDto>(id);
			var sessionData = AppContext.Services.GetService<IExchangeService>().GetData(sessionDto.Id);
			var set = new List<Tuple<int, decimal>>();
			// Missing data, or any other type or version, yields an empty list.
			if (sessionData?.Type == "Set" && sessionData?.Version == "1")
			{
				// Expected payload shape: {"Set":[{"Id":code,"Quantity":number}]}.
				var collection = JsonConvert.DeserializeAnonymousType(sessionData.Data, new
				{
					Set = new[] { new { Id = 0, Quantity = 0M } }
				});
				if (collection?.Set != null)
				{
					foreach (var item in collection.Set)
					{
						set.Add(new Tuple<int, decimal>(item.Id, item.Quantity));
					}
				}
			}
			return set;
		}
	}
	/// <summary>
	/// The properties are typed object so that anonymous sequences can be assigned and serialized
	/// by name.
	/// </summary>
	public class Data
	{
		public object Goods { get; set; }
		public object Barcodes { get; set; }
	}
}
