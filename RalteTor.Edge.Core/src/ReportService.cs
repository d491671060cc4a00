using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using System;

namespace RalteTor.Edge.Core
{
	// ════════════════════════════════════════════════════════════════════════════
	// ReportService — reportes.
	//
	// PRINCIPIO ARQUITECTURAL: los reportes leen de los LOGS con ROLLUP y la
	// PARTICIÓN por cutover declarada. Con pocos registros parece un detalle,
	// pero REEXPRESAR un rollup o cambiar la definición de cutover más tarde es
	// VARIOS ORDENES DE MAGNITUD MÁS CARO que hacerlo bien acá. Por eso este
	// servicio trae el lote de filas del período con proyección LIVIANA y
	// agrega EN MEMORIA (LINQ to Objects): el catálogo del edge son decenas a
	// cientos de filas y el lote por período es acotado — no serializamos nada.
	//
	// REFERENCIA DE CONTEO: los totales de TODO reporte salen del log
	// (SaleLogAppliedEntity), no sumando Sales — las Sales se archivan y hueco
	// el rollup.
	// ════════════════════════════════════════════════════════════════════════════
	public sealed partial class ReportService
	{
		private readonly EdgeDbContext _db;

		// Cutover del LOCAL: hora del día en que empieza el "día" del local.
		// Off (0) = se usa la fecha calendario local — así el producto funciona
		// SIN configurar nada.
		private readonly int _cutoverHour;
		private readonly TimeZoneInfo _zone;
		private readonly TimeProvider _clock;

		/// <summary>
		/// The options and the clock are optional and fall back to defaults.
		/// </summary>
		public ReportService(EdgeDbContext db, ReportOptions options = null, TimeProvider clock = null)
		{
			_db = db;
			// A missing options object or a null DayCutoverHour both give 0, which means the
			// business day follows the local calendar date with no configuration.
			_cutoverHour = options?.DayCutoverHour ?? 0;
			// With no zone configured, the machine's local time zone is used, so reports depend on
			// the host's zone setting.
			_zone = options?.Zone ?? TimeZoneInfo.Local;
			// The clock can be injected for tests; without one, the system clock is used.
			_clock = clock ?? TimeProvider.System;
		}
	}
}
