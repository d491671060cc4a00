using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using RalteTor.Edge.Data;

#nullable disable

namespace RalteTor.Edge.Data.Migrations
{
    public partial class SupportTickets : Migration
    {
    }
}
