// ReSharper disable InconsistentNaming

using System;

namespace MercuryInecrman.Models
{
    /// <summary>
    /// Every request carries these two fields. Newtonsoft serializes names as written, so these
    /// lowercase names are the JSON keys the service receives.
    /// </summary>
    public class BaseCommand
    {
        public string sessionKey { get; set; }

        public string command { get; set; }
    }

    public class PrintDocumentCommand : BaseCommand
    {
        /// <summary>
        /// Set to true for shift commands, and for checks set to the opposite of the document's
        /// electronic flag.
        /// </summary>
        public bool printDoc { get; set; }

        public CashierInfo cashierInfo { get; set; }
    }

    public class CashMoneyCommand : BaseCommand
    {
        /// <summary>
        /// Amount in hundredths and always non-negative; the command name alone tells deposit from
        /// withdrawal.
        /// </summary>
        public int cash { get; set; }

        public CashierInfo cashierInfo { get; set; }
    }

    public class CashierInfo
    {
        public string cashierName { get; set; }

        public string cashierINN { get; set; }
    }

    public class CloseCheckResult : CommandResult
    {
        public int shiftNum { get; set; }
        public int checkNum { get; set; }
        /// <summary>
        /// Becomes the document's fiscal number after a check is closed.
        /// </summary>
        public int fiscalDocNum { get; set; }
        public long fiscalSign { get; set; }
    }

    /// <summary>
    /// Cast to int for the checkType field, so these numeric values are what the device receives.
    /// </summary>
    public enum CheckTypes
    {
        Sale = 0,
        Refund = 1,
        CorrectionSale = 4,
        CorrectionRefund = 6
    }

    /// <summary>
    /// All amounts are in hundredths. A property with no matching payment line stays 0 in the
    /// request.
    /// </summary>
    public class PaymentSums
    {
        public int cash { get; set; }

        public int ecash { get; set; }

        public int prepayment { get; set; }

        public int credit { get; set; }

        /// <summary>
        /// Collects every payment type without its own field, so it may sum several groups.
        /// </summary>
        public int consideration { get; set; }
    }

    /// <summary>
    /// Cast to int for reportCode; the enum name appears in print-error messages.
    /// </summary>
    public enum ReportCodes
    {
        CommonShiftReport = 1
    }

    public class CommandResult
    {
        /// <summary>
        /// 0 is treated as success; any other value makes CheckCommandResult throw.
        /// </summary>
        public int result { get; set; }

        public string description { get; set; }

        /// <summary>
        /// Read only from the OpenSession reply, where an empty value means the session was not
        /// opened.
        /// </summary>
        public string sessionKey { get; set; }
        
        public string protocolVer { get; set; }
    }

    //GetCommonInfo
    public class KktCommonInfo : CommandResult
    {
        public string model { get; set; }

        public string kktNum { get; set; }

        public string fnNum { get; set; }

        public string ffdFnVer { get; set; }

        public string ffdKktVer { get; set; }

        public string ffdTotalVer { get; set; }

        public string programVer { get; set; }
        
        public string programDate { get; set; }

        public string dateTime { get; set; }

        /// <summary>
        /// Characters-per-line values; the first positive element becomes the tape width.
        /// </summary>
        public int[] cpl { get; set; }

        public int maxGoodsSum { get; set; }
        
        public int maxCheckSum { get; set; }

        public int maxGoodsQty { get; set; }
    }
    
    //GetDriverInfo
    public class DriverInfo : CommandResult
    {
        public string driverVer { get; set; }
        
        public string driverBaseVer { get; set; }
    }

    //GetStatus
    public class KktStatus : CommandResult
    {
        public string dateTime { get; set; }

        public bool paperPresence { get; set; }

        public ShiftInfo shiftInfo { get; set; }

        public CheckInfo checkInfo { get; set; }

        /// <summary>
        /// A status of 1 is read as fiscal mode.
        /// </summary>
        public FnInfo fnInfo { get; set; }
    }

    public class ShiftInfo
    {
        /// <summary>
        /// OpenDocument opens a shift when this is false for sales, refunds and cash operations,
        /// and rejects a Z report.
        /// </summary>
        public bool isOpen { get; set; }

        /// <summary>
        /// When true, sales and refunds on an already open shift are refused.
        /// </summary>
        public bool is24Expired { get; set; }

        public int num { get; set; }

        public string lastOpen { get; set; }

        public int cash { get; set; }
    }

    public class CheckInfo
    {
        public bool isOpen { get; set; }

        public int num { get; set; }

        public int goodsQty { get; set; }
    }

    public class FnInfo
    {
        public int status { get; set; }

        public string fnNum { get; set; }

        public LastDoc lastDoc { get; set; }

        public UnsignedDocs unsignedDocs { get; set; }
    }

    public class LastDoc
    {
        public int num { get; set; }

        public string dateTime { get; set; }
    }

    public class UnsignedDocs
    {
        public int qty { get; set; }

        public int firstNum { get; set; }

        public string firstDateTime { get; set; }
    }

    //OpenCheck
    public class OpenCheckCommand : PrintDocumentCommand
    {
        public int checkType { get; set; }

        /// <summary>
        /// Defaults to the first registered tax system unless the document sets a non-negative
        /// code.
        /// </summary>
        public int taxSystem { get; set; }

        public string address { get; set; }

        public string location { get; set; }

        public string senderEmail { get; set; }

        public string additionalProps { get; set; }

        /// <summary>
        /// Filled only when the document names a client.
        /// </summary>
        public BuyerInfo buyerInfo { get; set; }

        public CorrectionInfo correctionInfo { get; set; }

        public UserAttribute userAttribute { get; set; }
    }

    public class BuyerInfo
    {
        public string buyerName { get; set; }

        public string buyerINN { get; set; }
    }

    public class CorrectionInfo
    {
        public int correctionType { get; set; }

        public string causeName { get; set; }

        public DateTime causeDocDate { get; set; }

        public string causeDocNum { get; set; }
    }

    public class UserAttribute
    {
        public string attrName { get; set; }

        public string attrValue { get; set; }
    }

    //GetRegistrationInfo
    public class RegistrationInfo : CommandResult
    {
        public bool isRegistered { get; set; }

        public Registration registrationInfo { get; set; }
    }

    public class Registration
    {
        public DateTime dateTime { get; set; }

        public Organization owner { get; set; }
        
        public Kkt kkt { get; set; }
        
        public Ofd ofd { get; set; }

        /// <summary>
        /// Its first element is cached process-wide as the default tax system; a null or empty list
        /// stops session setup.
        /// </summary>
        public int[] taxSystem { get; set; }
        
        public int[] agent { get; set; }
        
        public int reason { get; set; }
    }

    public class Organization
    {
        public string name { get; set; }

        public string inn { get; set; }
    }
    
    public class Kkt
    {
        public string regNum { get; set; }
    }
    
    public class Ofd
    {
        public string name { get; set; }

        public string inn { get; set; }
    }
}
