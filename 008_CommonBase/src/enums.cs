using System;

namespace CommonBase
{
    // НЕЛЬЗЯ менять существующие значения! Можно дополнять новыми значениями
    public enum Operations
    {
        None = 0x00,
        Purchase = 0x01, // поступление (Документ "Поступление товаров")
        Surpluses = 0x02, // оприходование излишков
        ReturnOutwards = 0x03, // возврат поставщику (Документ "Возврат товаров поставщику")
        Retail = 0x04, // розничная продажа
        Wholesale = 0x05, // оптовая продажа
        WriteOff = 0x06, // списание
        Movement = 0x07, // перемещение
        InventSurpluses = 0x08, // инвентаризация - оприходывание
        InventWriteOff = 0x09, // инвентаризация - списание
        ReturnRetail = 0x0A, // возврат товаров покупателем из розницы
        ReturnWholesale = 0x0B, // возврат товаров покупателем из опта
        CashIncome = 0x0C, // приходно - кассовый ордер
        CashOutcome = 0x0D, // расходный кассовый ордер
        BankIncome = 0x0E, // поступление на банковский счет
        BankOutcome = 0x0F, // списание с банковского счета
        /// <summary>
        /// Both conversion operations belong to one movement at book price, one on each side.
        /// </summary>
        ConversionOutcome = 0x10, // перемещение по цене учета - откуда
        ConversionIncome = 0x11, // перемещение по цене учета - куда
    }

    /// <summary>
    /// Values have no explicit numbers, so inserting a member shifts every value after it; only
    /// append new ones.
    /// </summary>
    public enum ReceiptTypes
    {
        Sale,
        Return,
        CorrectionSale,
        CorrectionReturn,
    }

    /// <summary>
    /// Separate from ReceiptTypes; only the member names match, and the numbers differ.
    /// </summary>
    public enum CorrectReceiptTypes
    {
        CorrectionSale,
        CorrectionReturn,
    }

    public enum CorrectTypes
    {
        Independently,
        ByPrescription,
    }

    /// <summary>
    /// Members are numbered by position; reordering changes stored or transmitted values.
    /// </summary>
    public enum PayTypes
    {
        Cash,
        Card,
        Prepaid,
        Credit,
        SBP, // СБП. Система быстрых платежей позволяет моментально перечислить деньги в любой банк по номеру телефона.
    }

    /// <summary>
    /// Numbered by position, so a new driver belongs at the end.
    /// </summary>
    public enum ScaleDrivers
    {
        ShtrihPrint,
        MassaK_R,
        MassaK_VPM,
    }

    /// <summary>
    /// Explicit values; do not change existing ones.
    /// </summary>
    public enum GoodTypes
    {
        Good = 0, //Товар
        Service = 1, //Услуга
        SetOfGoods = 2, //Набор товаров
    }

    public interface IContractorsDict
    {
        Prisanix.Objects.DictionaryObject FindContractor(string cardNo);
    }

    public interface IDiscountsDict
    {
        Prisanix.Objects.DictionaryObject FindDiscount(string cardNo);
        bool IsPercentage(Prisanix.Objects.DictionaryObject discount);
        bool IsAmounted(Prisanix.Objects.DictionaryObject discount);
        bool IsPricesTyped(Prisanix.Objects.DictionaryObject discount);
    }

    public interface IGoodsDict
    {
        /// <summary>
        /// Checks that the quantity suits the good's scale; the string is the result.
        /// </summary>
        string CheckQntScale(Prisanix.Objects.DictionaryObject good, decimal qnt);
        /// <summary>
        /// Takes good codes and returns a list of good codes.
        /// </summary>
        System.Collections.Generic.List<int> GetProducedGoods(System.Collections.Generic.IEnumerable<int> goods);
    }

    public interface IPrices
    {
        decimal GetPrevSalePrice(int code);
        /// <summary>
        /// Returns a map from good code to price; a null date and a null pricesType are both
        /// allowed.
        /// </summary>
        System.Collections.Generic.Dictionary<int, decimal> GetSalePrices(DateTime? date,
            System.Collections.Generic.IEnumerable<int> goods, int? pricesType);
        decimal GetSalePrice(DateTime? date, int good, int? pricesType);
        System.Collections.Generic.Dictionary<int, decimal> GetIncomePrices(DateTime? date,
            System.Collections.Generic.IEnumerable<int> goods);
        decimal GetIncomePrice(DateTime? date, int good);
    }

    public interface ICashiersWorkplacePrices
    {
        /// <summary>
        /// Each tuple pairs a good code with its price for the given client and discount.
        /// </summary>
        System.Collections.Generic.List<Tuple<int, decimal>> GetPrices(System.Collections.Generic.IEnumerable<int> goods,
            Prisanix.Objects.DictionaryObject client, Prisanix.Objects.DictionaryObject discount);
        decimal GetPrice(int good, Prisanix.Objects.DictionaryObject client, Prisanix.Objects.DictionaryObject discount);
    }

    /// <summary>
    /// goodsItems is passed by ref, so the implementation may replace the caller's dictionary;
    /// reuse that dictionary to avoid converting twice.
    /// </summary>
    public interface IIncomeGoodsSvc
    {
        /// <summary>
        /// Оприходование товаров (Конвертация в соответствии с единицами измерения)
        /// Чтобы избежать двойной конвертации передавайте словарь (из предыдущих конвертаций)
        /// </summary>
        /// <param name="goodsItems">Словарь код товара -> его количество</param>
        System.Collections.Generic.List<Prisanix.Core.KDataRow> IncomeGoods(ref System.Collections.Generic.Dictionary<int, Prisanix.Core.KDataRow> goodsItems,
            DateTime date, int toStore);
    }

    /// <summary>
    /// goodsItems is passed by ref; pass back the dictionary from earlier calls so quantities are
    /// not converted twice.
    /// </summary>
    public interface IOutcomeGoodsSvc
    {
        /// <summary>
        /// Списание товаров (Конвертация в соответствии с единицами измерения)
        /// Чтобы избежать двойной конвертации передавайте словарь (из предыдущих конвертаций)
        /// </summary>
        /// <param name="goodsItems">Словарь код товара -> его количество</param>
        System.Collections.Generic.List<Prisanix.Core.KDataRow> OutcomeGoods(ref System.Collections.Generic.Dictionary<int, Prisanix.Core.KDataRow> goodsItems,
            DateTime date, int fromStore);
    }

    public interface IPricesTypesDict
    {
        int GetDefaultObject();
    }

    public interface IGoodsOfSetDict
    {
        /// <summary>
        /// Maps each component good code to its quantity within the set.
        /// </summary>
        System.Collections.Generic.Dictionary<int, decimal> GetElementsOfSet(int good);
    }
}
