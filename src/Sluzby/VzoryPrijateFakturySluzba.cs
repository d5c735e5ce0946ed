/*
 * Stores a received invoice as a template: the whole document with its items as JSON in
 * VzorPrijateFaktury.DataJson. A document read back is a new one, without the ids of the invoice
 * it was taken from.
 */
using System.Text.Json;
using Účetní.Modely;

namespace Účetní.Sluzby;

public static class VzoryPrijateFakturySluzba
{
    public static string Serializovat(PrijataFaktura faktura) => JsonSerializer.Serialize(faktura, VzorFakturySluzba.Volby);

    public static PrijataFaktura Deserializovat(VzorPrijateFaktury vzor)
    {
        var faktura = (string.IsNullOrWhiteSpace(vzor.DataJson) ? null : JsonSerializer.Deserialize<PrijataFaktura>(vzor.DataJson, VzorFakturySluzba.Volby))
            ?? new PrijataFaktura();
        faktura.Id = 0;
        foreach (var polozka in faktura.Polozky)
        {
            polozka.Id = 0;
            polozka.PrijataFakturaId = 0;
            polozka.PrijataFaktura = null;
        }
        return faktura;
    }
}
