#nullable disable

namespace Účetní.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Účetní.Databaze.UcetniDatabaze))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261113210849_PridaniVazebNaFakturyBankovnichDokladu")]
    public partial class PridaniVazebNaFakturyBankovnichDokladu : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
