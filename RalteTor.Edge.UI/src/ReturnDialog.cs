/*
 * A modal dialog for taking back a device. On confirm, the first checked condition box, in the
 * order shown, picks a fixed condition code, and the last code applies when none is checked. The
 * extra fee is raised to zero if negative and rounded to two decimals before Result is set.
 */
using System;
using System.Windows;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

public sealed record ReturnDraft(decimal ExtraFee, string ReturnCondition);

public partial class ReturnDialog : FluentWindow
{
    public ReturnDraft? Result { get; private set; }

    public ReturnDialog(string deviceName)
    {
        InitializeComponent();
        HeadSub.Text = deviceName + " · teslim al";
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        var cond = CHasarli.IsChecked == true ? "hasarli"
                 : CEksik.IsChecked   == true ? "eksik"
                 : CBakim.IsChecked   == true ? "bakim"
                 : "saglam";

        Result = new ReturnDraft(
            ExtraFee:        Math.Round((decimal)Math.Max(0, ExtraFee.Value ?? 0), 2),
            ReturnCondition: cond);

        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
