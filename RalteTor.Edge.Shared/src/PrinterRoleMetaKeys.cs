namespace RalteTor.Edge.Shared;

/// <summary>
/// Logical printer ROLE <-> node settings_meta member-key translation.
/// The six roles in migration
/// 0041 (kitchen/bar/tea/hot/dessert/waiter) keep the developers'
/// <c>PRINTER_&lt;ROLE&gt;_&lt;MEMBER&gt;</c> env CONTRACT intact - the edge maps each
/// role onto one encrypted node settings_meta member-key per setting. Shape-
/// for-shape the role twin of <see cref="StationPrinterMetaKeys"/> (which ships
/// as the follow-on contract shape); the translation is a single place so the
/// admin UI, APPLY and PRINT_JOB routing agree on one key set.
/// </summary>
public sealed record PrinterRoleMetaKeys(
    string Mode, string Host, string Port, string Queue, string Width, string Format);
