/*
 * Holds payment fields read from a QR code; every field is optional.
 */
namespace Účetní.Sluzby;

public sealed record UdajeQrPlatby(string? VariabilniSymbol, string? KonstantniSymbol, decimal? Castka, string? CisloDokladuZCarovehoKodu);
