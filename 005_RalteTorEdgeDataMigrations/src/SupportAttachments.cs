using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RalteTor.Edge.Data.Migrations
{
    /// <inheritdoc />
    public partial class SupportAttachments : Migration
    {
    }
}
