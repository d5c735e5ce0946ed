/*
 * Defines an EF Core migration whose Down step undoes the schema by dropping thirteen tables, one
 * after another, through the migration builder.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Účetní.Migrations
{
    /// <inheritdoc />
    public partial class PridaniVazebNaFakturyBankovnichDokladu : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each DropTable call removes a whole table together with its rows, so rolling back
            // loses the stored data.
            migrationBuilder.DropTable(
                name: "BankovniDoklady");

            migrationBuilder.DropTable(
                name: "CiselneRady");

            migrationBuilder.DropTable(
                name: "MojeFirma");

            migrationBuilder.DropTable(
                name: "PenezniDenikZaznamy");

            migrationBuilder.DropTable(
                name: "PokladniDoklady");

            // The item tables are dropped here, before the invoice and order tables with matching
            // names further down.
            migrationBuilder.DropTable(
                name: "PolozkyPrijateFaktury");

            migrationBuilder.DropTable(
                name: "PolozkyPrijateObjednavky");

            migrationBuilder.DropTable(
                name: "PolozkyVydaneFaktury");

            migrationBuilder.DropTable(
                name: "Predkontace");

            migrationBuilder.DropTable(
                name: "PrijateFaktury");

            migrationBuilder.DropTable(
                name: "PrijateObjednavky");

            migrationBuilder.DropTable(
                name: "VydaneFaktury");

            // The contact directory is dropped last, after every invoice and order table.
            migrationBuilder.DropTable(
                name: "Adresar");
        }
    }
}
