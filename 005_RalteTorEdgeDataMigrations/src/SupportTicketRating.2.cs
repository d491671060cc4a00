using Microsoft.EntityFrameworkCore.Migrations;

namespace RalteTor.Edge.Data.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(EdgeDbContext))]
    [Migration("20261204021530_SupportTicketRating")]
    public partial class SupportTicketRating : Migration
    {
    }
}
