/*
 * Adds four rating-related columns to the SupportTickets table as an Entity Framework Core
 * migration, and Down drops the same four columns to return the table to its earlier shape.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using System;

#nullable disable

namespace RalteTor.Edge.Data.Migrations
{
    [DbContext(typeof(EdgeDbContext))]
    [Migration("20261204021530_SupportTicketRating")]
    public partial class SupportTicketRating : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // This column is non-nullable, so it needs a default value: rows already in the table
            // get false and the column can be added without failing.
            migrationBuilder.AddColumn<bool>(
                name: "CanRate",
                table: "SupportTickets",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // The DateTimeOffset value is kept in a TEXT column; this column, Rating and
            // RatingComment are nullable, so existing tickets start with no rating.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "RatedAt",
                table: "SupportTickets",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "Rating",
                table: "SupportTickets",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "RatingComment",
                table: "SupportTickets",
                type: "TEXT",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns deletes any ratings stored in them; after reapplying Up,
            // CanRate is false again and the other three columns are null.
            migrationBuilder.DropColumn(
                name: "CanRate",
                table: "SupportTickets");

            migrationBuilder.DropColumn(
                name: "RatedAt",
                table: "SupportTickets");

            migrationBuilder.DropColumn(
                name: "Rating",
                table: "SupportTickets");

            migrationBuilder.DropColumn(
                name: "RatingComment",
                table: "SupportTickets");
        }
    }
}
