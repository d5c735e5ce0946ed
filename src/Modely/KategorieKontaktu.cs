/*
 * Contact category that holds only a required name of at most 80 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace Účetní.Modely;

public class KategorieKontaktu
{
    public int Id { get; set; }
    [Required, MaxLength(80)]
    public string Nazev { get; set; } = string.Empty;
}
