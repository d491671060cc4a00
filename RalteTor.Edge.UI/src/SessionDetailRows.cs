/*
 * Two immutable display records that hold preformatted text for session detail facts and item
 * lines.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

public sealed record SessionDetailFact(string Label, string Value);
public sealed record SessionDetailLine(string Name, string QuantityText, string UnitText, string TotalText);
