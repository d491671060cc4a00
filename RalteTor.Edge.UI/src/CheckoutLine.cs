namespace RalteTor.Edge.UI;

    /// <summary>
    /// Ödeme diyaloğunda bir sipariş kalemi.
    /// </summary>
    /// <param name="TransferredFromTable">Kalemin devralındığı masa; yoksa null.</param>
    public sealed record CheckoutLine(
        long OrderId,
        long ItemId,
        string Name,
        int Quantity,
        decimal LineTotal,
        string? TransferredFromTable = null)
    {
        /// <summary>
        /// Quantity and name joined by a multiplication sign, e.g. 2 and "Çay" give "2 × Çay";
        /// TotalText formats LineTotal with two decimals.
        /// </summary>
        public string Label => $"{Quantity} × {Name}";
        public string TotalText => $"₺{LineTotal:N2}";
    }
