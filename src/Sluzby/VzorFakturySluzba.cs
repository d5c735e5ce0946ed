/*
 * Stores an issued invoice as a template: the whole document with its items as JSON in
 * VzorFaktury.DataJson. A document read back is a new one, without the ids of the invoice it was
 * taken from.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Účetní.Modely;

namespace Účetní.Sluzby;

public static class VzorFakturySluzba
{
    internal static readonly JsonSerializerOptions Volby = new() { ReferenceHandler = ReferenceHandler.IgnoreCycles };

    public static string Serializovat(VydanaFaktura faktura) => JsonSerializer.Serialize(faktura, Volby);

    public static VydanaFaktura Deserializovat(VzorFaktury vzor)
    {
        var faktura = (string.IsNullOrWhiteSpace(vzor.DataJson) ? null : JsonSerializer.Deserialize<VydanaFaktura>(vzor.DataJson, Volby))
            ?? new VydanaFaktura();
        faktura.Id = 0;
        foreach (var polozka in faktura.Polozky)
        {
            polozka.Id = 0;
            polozka.VydanaFakturaId = 0;
            polozka.VydanaFaktura = null;
        }
        return faktura;
    }
}
