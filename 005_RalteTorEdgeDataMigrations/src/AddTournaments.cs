using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RalteTor.Edge.Data.Migrations
{
    [DbContext(typeof(EdgeDbContext))]
    [Migration("20261004013500_AddTournaments")]
    public partial class AddTournaments : Migration
    {
        /// <summary>
        /// EF Core creates migrations by reflection, so this public parameterless constructor must
        /// stay.
        /// </summary>
        public AddTournaments()
        {
        }
    }
}
