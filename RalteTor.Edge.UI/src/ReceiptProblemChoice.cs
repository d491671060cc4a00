namespace RalteTor.Edge.UI;

/// <summary>The cashier's answer in ReceiptPrintProblemDialog.</summary>
public enum ReceiptProblemChoice
{
    Close,
    Retry,
    OpenPrinterSettings,
}
