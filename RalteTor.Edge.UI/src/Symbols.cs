using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

/// <summary>Icons shared by several menus; the same glyphs the table menu and the navigation use.</summary>
internal static class Symbols
{
    /// <summary>As the table menu's "Müşteri Tanıt" item.</summary>
    public const SymbolRegular Customer = (SymbolRegular)62910;

    /// <summary>As the navigation's "Müşteriler" entry.</summary>
    public const SymbolRegular Customers = (SymbolRegular)0xF5A9;

    /// <summary>As the navigation's "Sadakat" entry.</summary>
    public const SymbolRegular LoyaltyStar = (SymbolRegular)0xF710;
}
