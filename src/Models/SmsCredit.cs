/*
 * Data holders for the SMS credit balance, the packs on offer, past purchases and the result of a
 * checkout request. Free and purchased credit are counted separately.
 */
using System.Text.Json.Serialization;

namespace Seltabex.Display.Models;

public sealed class SmsCreditStatus
{
    public string? Status { get; set; }
    public string? Detail { get; set; }
    public int FreePerMonth { get; set; }
    public int FreeUsed { get; set; }
    public int FreeLeft { get; set; }
    public int PurchasedLeft { get; set; }
    public int TotalPurchased { get; set; }
    /// <summary>
    /// Free credit resets at this UTC time.
    /// </summary>
    public DateTime FreeResetsUtc { get; set; }
    public List<SmsCreditPack> Packs { get; set; } = new();
    public bool CanPurchase { get; set; }
    /// <summary>
    /// Nullable, so "not reported" stays distinct from false.
    /// </summary>
    public bool? OrderPaid { get; set; }
    public List<SmsPurchase> Purchases { get; set; } = new();
}

public sealed class SmsCreditPack
{
    public string Sku { get; set; } = "";
    public int Count { get; set; }
    /// <summary>
    /// Prices and amounts are whole numbers in minor units, paired with a currency code that
    /// defaults to DKK.
    /// </summary>
    public int PriceMinor { get; set; }
    public string Currency { get; set; } = "DKK";
}

public sealed class SmsPurchase
{
    public DateTime PaidUtc { get; set; }
    public int Count { get; set; }
    public int AmountMinor { get; set; }
    public string Currency { get; set; } = "DKK";
    public string OrderNumber { get; set; } = "";
}

public sealed class SmsCheckoutResult
{
    /// <summary>
    /// Defaults to "error", so a result that was never filled in reads as a failure.
    /// </summary>
    public string Status { get; set; } = "error";
    public string? Message { get; set; }
    public string? Detail { get; set; }
    public string? PaymentUrl { get; set; }
    public string? OrderNumber { get; set; }
}
