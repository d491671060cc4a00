using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace RalteTor.Edge.Data.Migrations;

[DbContext(typeof(EdgeDbContext))]
[Migration("20261031215600_TableEditor")]
public partial class TableEditor : Migration { public TableEditor() { } }
