/*
 * Barcode formats, from EAN and UPC codes to QR and PDF417.
 */
namespace CellReport.Core.Contents;

[Serializable]
public enum BarCodeType
{
    Auto,
    EAN13,
    UPCA,
    EAN8,
    Code39,
    Code128,
    QR,
    PDF417,
    UPCE,
    UCC12
}
