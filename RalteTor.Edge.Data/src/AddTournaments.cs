/*
 * Schema migration for the SQLite store behind EdgeDbContext that adds three tournament tables:
 * matches, participants and tournaments. Up creates the three tables, each with an
 * auto-incrementing long key, and then adds the indexes. Down drops the same three tables. The
 * tables are related only through plain TournamentId and participant-id columns. No foreign key
 * constraints are declared, so the database itself does not check that those ids point at existing
 * rows.
 */
using System;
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
        /// Empty parameterless constructor. The migration carries no state of its own, and all of
        /// its work happens in Up and Down.
        /// </summary>
        public AddTournaments()
        {
        }

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each match row stores participant, table, session and winner ids as nullable longs
            // next to nullable name copies, so a slot can stay empty until it is filled.
            // DateTimeOffset columns are stored as TEXT and booleans as INTEGER, which is how the
            // SQLite provider stores these CLR types. The Autoincrement annotation makes SQLite
            // hand out ids that are never reused, even after the highest row is deleted.
            migrationBuilder.CreateTable(
                name: "TournamentMatches",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CompletedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    LocalUuid = table.Column<string>(type: "TEXT", nullable: false),
                    MatchIndex = table.Column<int>(type: "INTEGER", nullable: false),
                    NextMatchId = table.Column<long>(type: "INTEGER", nullable: true),
                    NextMatchSlot = table.Column<int>(type: "INTEGER", nullable: true),
                    Participant1Id = table.Column<long>(type: "INTEGER", nullable: true),
                    Participant1Name = table.Column<string>(type: "TEXT", nullable: true),
                    Participant2Id = table.Column<long>(type: "INTEGER", nullable: true),
                    Participant2Name = table.Column<string>(type: "TEXT", nullable: true),
                    Round = table.Column<int>(type: "INTEGER", nullable: false),
                    RoundName = table.Column<string>(type: "TEXT", nullable: false),
                    Score1 = table.Column<int>(type: "INTEGER", nullable: true),
                    Score2 = table.Column<int>(type: "INTEGER", nullable: true),
                    SessionId = table.Column<long>(type: "INTEGER", nullable: true),
                    StartedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    TableId = table.Column<long>(type: "INTEGER", nullable: true),
                    TableName = table.Column<string>(type: "TEXT", nullable: true),
                    TournamentId = table.Column<long>(type: "INTEGER", nullable: false),
                    WinnerName = table.Column<string>(type: "TEXT", nullable: true),
                    WinnerParticipantId = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // The key is Id alone. The pair NextMatchId and NextMatchSlot is nullable, so
                    // a match may have no onward match recorded.
                    table.PrimaryKey("PK_TournamentMatches", x => x.Id);
                });

            // Money columns PaidFee and PrizeAmount are decimals stored as TEXT. PaidFee is
            // required, while PrizeAmount and FinalRank stay null until they are set. Seed is a
            // required integer.
            migrationBuilder.CreateTable(
                name: "TournamentParticipants",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CustomerId = table.Column<long>(type: "INTEGER", nullable: true),
                    Eliminated = table.Column<bool>(type: "INTEGER", nullable: false),
                    FinalRank = table.Column<int>(type: "INTEGER", nullable: true),
                    LocalUuid = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    PaidFee = table.Column<decimal>(type: "TEXT", nullable: false),
                    PaymentMethod = table.Column<string>(type: "TEXT", nullable: false),
                    Phone = table.Column<string>(type: "TEXT", nullable: true),
                    PrizeAmount = table.Column<decimal>(type: "TEXT", nullable: true),
                    RegisteredAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Seed = table.Column<int>(type: "INTEGER", nullable: false),
                    TournamentId = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Participants are keyed only by Id. Nothing here stops the same name or
                    // CustomerId from appearing twice within one tournament.
                    table.PrimaryKey("PK_TournamentParticipants", x => x.Id);
                });

            // Tournament rows hold required money fields, EntryFee, HouseCutPercent and PrizePool,
            // all stored as TEXT decimals. They also hold nullable winner, runner-up and
            // third-place ids and names, so a tournament can exist before any placing is known.
            migrationBuilder.CreateTable(
                name: "Tournaments",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CompletedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    EntryFee = table.Column<decimal>(type: "TEXT", nullable: false),
                    Format = table.Column<string>(type: "TEXT", nullable: false),
                    Game = table.Column<string>(type: "TEXT", nullable: false),
                    HouseCutPercent = table.Column<decimal>(type: "TEXT", nullable: false),
                    LocalUuid = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    PrizePool = table.Column<decimal>(type: "TEXT", nullable: false),
                    RunnerUpName = table.Column<string>(type: "TEXT", nullable: true),
                    RunnerUpParticipantId = table.Column<long>(type: "INTEGER", nullable: true),
                    StartedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    ThirdName = table.Column<string>(type: "TEXT", nullable: true),
                    ThirdParticipantId = table.Column<long>(type: "INTEGER", nullable: true),
                    WinnerName = table.Column<string>(type: "TEXT", nullable: true),
                    WinnerParticipantId = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // The tournament key is Id. Matches and participants refer to it only by value
                    // through their TournamentId columns.
                    table.PrimaryKey("PK_Tournaments", x => x.Id);
                });

            // This unique index makes the database reject a second match row with a LocalUuid
            // already in use, so an insert that repeats a LocalUuid fails.
            migrationBuilder.CreateIndex(
                name: "IX_TournamentMatches_LocalUuid",
                table: "TournamentMatches",
                column: "LocalUuid",
                unique: true);

            // This non-unique index speeds up loading all matches of one tournament by
            // TournamentId. Many rows may share a value.
            migrationBuilder.CreateIndex(
                name: "IX_TournamentMatches_TournamentId",
                table: "TournamentMatches",
                column: "TournamentId");

            // Same uniqueness rule as for matches, applied to participants. Two participants can
            // never share a LocalUuid, even in different tournaments.
            migrationBuilder.CreateIndex(
                name: "IX_TournamentParticipants_LocalUuid",
                table: "TournamentParticipants",
                column: "LocalUuid",
                unique: true);

            // This index serves lookups of a tournament's participant list. It does not constrain
            // the values stored.
            migrationBuilder.CreateIndex(
                name: "IX_TournamentParticipants_TournamentId",
                table: "TournamentParticipants",
                column: "TournamentId");

            // Tournaments get a unique LocalUuid index but no other index beyond the primary key.
            migrationBuilder.CreateIndex(
                name: "IX_Tournaments_LocalUuid",
                table: "Tournaments",
                column: "LocalUuid",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table in SQLite also removes its indexes, so Down needs no separate
            // DropIndex calls.
            migrationBuilder.DropTable(
                name: "TournamentMatches");

            migrationBuilder.DropTable(
                name: "TournamentParticipants");

            // Drop order is not forced by any constraint, because none of the three tables
            // declares a foreign key to another.
            migrationBuilder.DropTable(
                name: "Tournaments");
        }
    }
}
