/*
 * Keeps a named received-invoice template whose entire content is stored as JSON text in DataJson.
 */
namespace Účetní.Modely
{
    public class VzorPrijateFaktury
    {
        public int Id { get; set; }
        public string Nazev { get; set; } = string.Empty;
            public string DataJson { get; set; } = string.Empty;
    }
}
