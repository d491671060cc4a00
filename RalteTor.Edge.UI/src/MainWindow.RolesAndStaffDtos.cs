/*
 * Declares the immutable record shapes MainWindow uses for roles and staff: a role catalog, roles
 * with permissions and members, report categories, staff entries and an unpair outcome. StaffDto
 * is the only record with computed members, which turn its pending flags into display text, badge
 * text and a badge brush.
 */
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

public partial class MainWindow : FluentWindow
{
    private sealed record RoleCatalogItem(string Key, string Label, string Group);
    /// <summary>
    /// ReportCategoryIds defaults to null, so a role built without it has no category list at all
    /// rather than an empty one.
    /// </summary>
    private sealed record RoleDto(
        string Slug,
        string Label,
        bool IsAdmin,
        bool Configured,
        bool PendingSync,
        List<string> Permissions,
        List<string> Members,
        List<long>? ReportCategoryIds = null);
    private sealed record RoleReportCategoryDto(long Id, string Name);
    /// <summary>
    /// ReportCategories is optional and stays null when the caller omits it.
    /// </summary>
    private sealed record RolesResponse(
        List<RoleCatalogItem> Catalog,
        List<RoleDto> Roles,
        List<RoleReportCategoryDto>? ReportCategories = null);
    /// <summary>
    /// When not given, Editable is true and HasApprovalPin is false.
    /// </summary>
    private sealed record StaffDto(
        long Id,
        string Name,
        string RoleSlug,
        string RoleLabel,
        bool IsAdmin,
        bool PendingSync,
        bool PendingDeactivation,
        bool Editable = true,
        bool HasApprovalPin = false)
    {
        /// <summary>Kart/diyalog gösterimi — bekleyen pasiflik işareti ekleriyle.</summary>
        public string Display => PendingDeactivation ? $"{Name} (pasife alınıyor)" : Name;

        /// <summary>Sıradan bekleyen-senkron işareti: deaktivasyon bekleyeni için
        /// "senkron bekliyor" yazan rozet pasifliğin iletilmediği izlenimini verirdi.</summary>
        public string Badge => PendingDeactivation ? "buluta gönderildi — sonraki eşitlemede kalkacak" : PendingSync ? "senkron bekliyor" : string.Empty;
        /// <summary>
        /// The brush depends only on PendingSync, so a staff member with PendingDeactivation true
        /// but PendingSync false shows the deactivation text in the "Ink3" brush.
        /// </summary>
        public Brush BadgeBrush => (Brush)System.Windows.Application.Current.Resources[PendingSync ? "StWarn" : "Ink3"];
    }

    /// <summary>
    /// Groups the unpair outcome: a success flag, error text, a pending count and whether force is
    /// required.
    /// </summary>
    private sealed record UnpairResult(bool Ok, string Error, int PendingCount, bool RequiresForce);
}
