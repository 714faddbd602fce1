/*
 * Data shapes for the assistant. They cover the reply to a question, with answer text, cards,
 * usage, quota and credit packs, and the conversation entries built from those replies. They also
 * cover credit status and checkout results for buying more. The Status string starts as "error" on
 * both the response and the checkout result, so a reply that never sets a status reads as failed.
 */
namespace Seltabex.Display.Models;

public sealed class AssistantAskResponse
{
    public string Status { get; set; } = "error";
    public string Answer { get; set; }
    public List<AssistantCard> Cards { get; set; } = new();
    public string Code { get; set; }
    public string Detail { get; set; }
    public AssistantUsage Usage { get; set; }
    public AssistantQuota Quota { get; set; }
    public List<AssistantCreditPack> Packs { get; set; }
}

public sealed class AssistantCard
{
    public string Type { get; set; } = "";
    public string Kind { get; set; }
    public string Name { get; set; }
    public string Subtitle { get; set; }
    public string MarinaId { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public double? DistanceNm { get; set; }
    // Havnen: kontakt og åbningstid.
    public string Phone { get; set; }
    public string Website { get; set; }
    public string[] OpeningHours { get; set; }
    public string OpeningHoursChecked { get; set; }
    public string[] Facilities { get; set; }
    public string BookingUrl { get; set; }
    // Rute: udgangspunkt og længde.
    public double? FromLatitude { get; set; }
    public double? FromLongitude { get; set; }
    public string FromName { get; set; }
    public double? RouteNm { get; set; }
}

public sealed class AssistantUsage
{
    public int Rounds { get; set; }
    public int InputTokens { get; set; }
    public int OutputTokens { get; set; }
    public double EstimatedUsd { get; set; }
    public double EstimatedDkk { get; set; }
    public string Model { get; set; } = "";
}

// En linje i samtalen.
public sealed class AssistantEntry
{
    /// <summary>
    /// Role and Text are required and init-only, so an entry must be created with both and cannot
    /// change them afterwards; of the other properties, only Packs can still be set after creation.
    /// </summary>
    public required string Role { get; init; }
    public required string Text { get; init; }
    public List<AssistantCard> Cards { get; init; } = new();
    public AssistantUsage Usage { get; init; }
    public bool IsError { get; init; }
    public bool IsNotice { get; init; }
    public AssistantQuota Quota { get; init; }
    public List<AssistantCreditPack> Packs { get; set; }
}

public sealed class AssistantQuota
{
    /// <summary>
    /// Quota source defaults to "daily", and Percent and Exhausted start at 0 and false until a
    /// reply fills them in.
    /// </summary>
    public string Source { get; set; } = "daily";
    public int Percent { get; set; }
    public bool Exhausted { get; set; }
}

public sealed class AssistantCreditPack
{
    public string Sku { get; set; } = "";
    public int Dkk { get; set; }
    public int PriceMinor { get; set; }
    public string Currency { get; set; } = "DKK";
}

public sealed class AssistantCreditStatus
{
    public string Status { get; set; }
    public string Detail { get; set; }
    public AssistantQuota Quota { get; set; }
    public List<AssistantCreditPack> Packs { get; set; } = new();
    public bool CanPurchase { get; set; }
    /// <summary>
    /// OrderPaid is nullable, which leaves a third state next to paid and not paid.
    /// </summary>
    public bool? OrderPaid { get; set; }
}

public sealed class AssistantCheckoutResult
{
    public string Status { get; set; } = "error";
    public string Message { get; set; }
    public string Detail { get; set; }
    public string PaymentUrl { get; set; }
    public string OrderNumber { get; set; }
}
