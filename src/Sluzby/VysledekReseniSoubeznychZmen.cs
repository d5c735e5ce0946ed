/*
 * Names four outcomes of resolving concurrent changes; having no explicit values, they number from
 * zero in declaration order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Windows;

namespace Účetní.Sluzby;

/// <summary>
/// Výsledek řešení souběžných změn.
/// </summary>
public enum VysledekReseniSoubeznychZmen
{
    BezZmen,
    SloucenoAutomaticky,
    VyresenoUzivatelem,
    ZrusenoUzivatelem
}
