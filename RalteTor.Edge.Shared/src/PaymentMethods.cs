/*
 * Defines the payment method strings and three ordinal, case-sensitive sets built from them. The
 * sets are canonical methods, methods selectable at checkout (which adds mixed), and methods that
 * need a customer.
 */
namespace RalteTor.Edge.Shared;

public static class PaymentMethods
{
    /// <summary>
    /// The constants referenced here are compile-time values, so declaring them further down does
    /// not matter.
    /// </summary>
    public static readonly IReadOnlySet<string> Canonical = new HashSet<string>(StringComparer.Ordinal)
    {
        Cash, Card, Balance, Transfer, Credit,
    };

    public static readonly IReadOnlySet<string> CheckoutSelectable = new HashSet<string>(StringComparer.Ordinal)
    {
        Cash, Card, Balance, Transfer, Credit, Mixed,
    };

    public static readonly IReadOnlySet<string> RequiresCustomer = new HashSet<string>(StringComparer.Ordinal)
    {
        Balance, Credit,
    };

    /// <summary>
    /// Null gives false in each check. Matching is case-sensitive, so "Cash" is not recognized.
    /// </summary>
    public static bool IsCanonical(string? method) => method is not null && Canonical.Contains(method);

    public static bool IsCheckoutSelectable(string? method) => method is not null && CheckoutSelectable.Contains(method);

    public static bool NeedsCustomer(string? method) => method is not null && RequiresCustomer.Contains(method);

    public const string Cash = "cash";
    public const string Card = "card";
    public const string Balance = "balance";
    public const string Transfer = "transfer";
    public const string Credit = "credit";
    public const string Mixed = "mixed";

    /// <summary>
    /// OtherBucket belongs to none of the sets.
    /// </summary>
    public const string OtherBucket = "other";
}
