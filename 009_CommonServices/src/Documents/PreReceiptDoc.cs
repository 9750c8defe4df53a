using Prisanix.Core;
using Prisanix.Metadata;
using Prisanix.Objects;
using Prisanix.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CommonServices.Documents
{
    /// <summary>
    /// Сервис вводимого предварительного чека по контрагенту
    /// </summary>
    /// <remarks>См. также <seealso cref="BaseService" /></remarks>
    [Service("Предварительный чек")]
    public class PreReceiptDoc : Prisanix.Services.BaseService
    {
        /// <summary>
        /// Метод расширения вызывается при изменении строки табличной части GoodTbl. 
        /// Вызывается на клиенте и сервере и определен в сервисе базового объекта BaseService. 
        /// В данном случае оставлен стандартный код, добавлена переменная для записи необходимого количества знаков после десятичной точки.
        /// </summary>
        /// <param name="context">Контекст выполнения метода расширения; содержит исходные параметры табличной части документа GoodTbl и вызывающего объекта.</param>
        [ServiceMethod]
        [Param("GoodTbl", Prisanix.Metadata.Fields.FieldTypeId.LinkToDictionary, ObjectName = "Товары")]
        [Param("Scale", Prisanix.Metadata.Fields.FieldTypeId.Int32, IsResult = true)]
        public void SetGoodScale(MethodContext context)
        {
            context["Scale"] = context["GoodTbl"]["Единица измерения"]["Точность"];
        }

        /// <summary>
        /// Метод расширения вызывается при добавлении строки в табличную часть GoodTbl. 
        /// Вызывается на клиенте и сервере и определен в сервисе базового объекта BaseService. 
        /// В данном случае в качестве параметров возвращает  выбранный товар, а также устанавливает количество для строки "Товар".
        /// </summary>
        /// <param name="goodTbl">Код выбранного товара.</param>
        /// <param name="qntTbl">Количество товара.</param>
        [ServiceMethod]
        public void TableInsert(int goodTbl, decimal qntTbl)
        {
            // A quantity below one is raised to one, so every inserted row has at least one unit.
            qntTbl = Math.Max(qntTbl, 1);
            // The sale price is requested without a price type or date, and the same price is used
            // for the new row and the merged rows.
            var salePrice = AppContext.Services.GetService<CommonBase.IPrices>().GetSalePrice(null, goodTbl, null);
            var tbl = Context.DocObject.Tables[0];           
            tbl.Add();
            tbl["Товар"] = goodTbl;                        
            tbl["Количество"] = qntTbl;
            tbl["Цена"] = salePrice; 
            tbl["Сумма"] = salePrice * qntTbl;
            // After merging rows of the same good, the sum of every merged row is recalculated
            // from its total quantity, e.g. 2 plus 3 units at 10 give a sum of 50.
            int[] sumByRows = tbl.SumBy(new [] { "Товар" }, new[] { "Количество" });
            foreach (var rowIndex in sumByRows)
            {
                tbl.SelectedIndex = rowIndex;
                tbl["Сумма"] = (decimal)tbl["Количество"] * salePrice;
            }
        }

        /// <summary>
        /// Метод расширения вызывается при чтении товаров сканером штрихкодов. 
        /// Вызывается на клиенте и сервере и определен в сервисе базового объекта BaseService. 
        /// В данном случае в качестве параметров возвращает список сканированных товаров и их цен.
        /// </summary>
        /// <param name="scanerData">Считанные сканером данные.</param>
        /// <param name="scaneredGoods">Список сканированных товаров.</param>
        /// <param name="goodTbl">Код сканированного товара.</param>
        [ServiceMethod]
        public void ScanerRead(string scanerData, out List<KDataRow> scaneredGoods, out int goodTbl)
        {
            scaneredGoods = null;
            goodTbl = 0;
            // An empty scan returns without searching and without an error.
            if(string.IsNullOrEmpty(scanerData))
                return;
            CommonBase.BarcodeSearch barcodeSearch = CommonBase.BarcodeSearch.FindGoods(AppContext, scanerData, true);
            if (barcodeSearch.Good != null)
                goodTbl = barcodeSearch.Good.Code;
            else if (barcodeSearch.Table != null)
            {
                // Several goods share the barcode; the list is returned so the user can choose,
                // and CheckScaneredGoods takes the chosen code.
                scaneredGoods = barcodeSearch.Table.ToList();
            }
            else
            {
                // When nothing matches, the scan is cancelled with a message quoting the scanned
                // data.
                Context.Cancel(string.Format(GetLocalString("#Common/GoodWithBarCodeNotFound"), scanerData));
            }
        }

        /// <summary>
        /// Метод расширения вызывается при чтении товаров сканером штрихкодов из списка найденных по указанному штрихкоду товаров. 
        /// Вызывается на клиенте и сервере и определен в сервисе базового объекта BaseService. 
        /// В данном случае в качестве параметров возвращает код сканированного товара.
        /// </summary>
        /// <param name="scaneredGoods">Список сканированных товаров.</param>
        /// <param name="scaneredIndex">Индекс сканированного товара в списке.</param>
        /// <param name="goodTbl">Код сканированного товара.</param>
        [ServiceMethod]
        public void CheckScaneredGoods(List<KDataRow> scaneredGoods, int scaneredIndex, ref int goodTbl)
        {
            if(scaneredGoods?.Count > 0 && scaneredIndex > -1)
            {
                goodTbl = (int)scaneredGoods[scaneredIndex]["Code"];
            }
        }
    }   
}
