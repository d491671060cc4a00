namespace RalteTor.Edge.Shared;

public static class RentalPermissions
{
    // BİRİNCİL ANAHTAR "rental.manage"; "device.manage" de kabul edilir.
    public const string Key = "rental.manage";

    /// <summary>
    /// A holder of either key passes; callers checking only Key would reject "device.manage"
    /// holders.
    /// </summary>
    public static readonly string[] AnyOf = [Key, "device.manage"];
}
