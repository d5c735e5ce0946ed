/*
 * Defines an InvalidOperationException subtype for refused writes that carries, besides the
 * message, three read-only flags; each defaults to false, so a handler can branch on them instead
 * of parsing the text.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;

namespace Účetní.Sluzby;

public sealed class ZapisZakazanLicenciException : InvalidOperationException
{
    public bool JeLimitZkusebniVerze { get; }
    public bool JeModulSklad { get; }
    public bool JeModulServis { get; }

    public ZapisZakazanLicenciException(
        string zprava,
        bool jeLimitZkusebniVerze = false,
        bool jeModulSklad = false,
        bool jeModulServis = false)
        : base(zprava)
    {
        JeLimitZkusebniVerze = jeLimitZkusebniVerze;
        JeModulSklad = jeModulSklad;
        JeModulServis = jeModulServis;
    }
}
