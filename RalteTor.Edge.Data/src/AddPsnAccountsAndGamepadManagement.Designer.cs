using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;


#nullable disable

namespace RalteTor.Edge.Data.Migrations
{
    [DbContext(typeof(EdgeDbContext))]
    [Migration("20261003211249_AddPsnAccountsAndGamepadManagement")]
    /// <inheritdoc />
    public partial class AddPsnAccountsAndGamepadManagement : Migration
    {
    }
}
