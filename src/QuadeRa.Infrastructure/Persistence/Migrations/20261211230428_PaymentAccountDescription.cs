/*
 * Adds a nullable TEXT column named Description to the PaymentAccounts table, and Down drops it
 * again, so rolling back discards any descriptions that were stored.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace QuadeRa.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class PaymentAccountDescription : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Being nullable, the column needs no default value, and existing rows keep null.
            migrationBuilder.AddColumn<string>(
                name: "Description",
                table: "PaymentAccounts",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "Description",
                table: "PaymentAccounts");
        }
    }
}
