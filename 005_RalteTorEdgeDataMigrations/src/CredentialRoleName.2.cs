using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RalteTor.Edge.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(EdgeDbContext))]
    [Migration("20261114155336_CredentialRoleName")]
    public partial class CredentialRoleName : Migration
    {
    }
}
