using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using Účetní.Modely;

namespace Účetní.Sluzby;

/// <summary>
/// Typ přílohy emailu.
/// </summary>
public enum TypPrilohyEmailu
{
    /// <summary>Pouze PDF.</summary>
    PouzePdf,

    /// <summary>PDF a ISDOC.</summary>
    PdfAIsdoc,

    /// <summary>PDF a ISDOCX.</summary>
    PdfAIsdocx,

    /// <summary>Pouze ISDOC.</summary>
    PouzeIsdoc,

    /// <summary>Pouze ISDOCX.</summary>
    PouzeIsdocx
}
