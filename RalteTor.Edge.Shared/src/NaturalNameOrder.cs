/*
 * Orders strings so that runs of digits compare by numeric value and all other characters compare
 * case-insensitively by their invariant uppercase form. For example, "Masa 2" sorts before "Masa
 * 10". The shared Instance can be handed to any API that takes an IComparer<string>.
 */
namespace RalteTor.Edge.Shared;

public sealed class NaturalNameOrder : IComparer<string>
{
    public static readonly NaturalNameOrder Instance = new();

    public int Compare(string? x, string? y)
    {
        // A null string compares as empty, so it sorts before any non-empty string.
        var left = x ?? "";
        var right = y ?? "";
        var i = 0;
        var j = 0;
        while (i < left.Length && j < right.Length)
        {
            if (char.IsDigit(left[i]) && char.IsDigit(right[j]))
            {
                var leftStart = i;
                var rightStart = j;
                while (i < left.Length && char.IsDigit(left[i])) i++;
                while (j < right.Length && char.IsDigit(right[j])) j++;
                // Stripping leading zeros lets the digit-string length decide magnitude without
                // parsing, so long runs cannot overflow. For "10" against "9", lengths 2 and 1
                // return a positive result, and "007" against "7" counts as a tie.
                var leftNumber = left[leftStart..i].TrimStart('0');
                var rightNumber = right[rightStart..j].TrimStart('0');
                if (leftNumber.Length != rightNumber.Length)
                    return leftNumber.Length - rightNumber.Length;
                var numberCompare = string.CompareOrdinal(leftNumber, rightNumber);
                if (numberCompare != 0) return numberCompare;
                continue;
            }

            var charCompare = char.ToUpperInvariant(left[i]).CompareTo(char.ToUpperInvariant(right[j]));
            if (charCompare != 0) return charCompare;
            i++;
            j++;
        }

        // Once one side runs out, the side with characters left sorts later, so "Masa" comes
        // before "Masa 1".
        return (left.Length - i) - (right.Length - j);
    }
}
