/*
 * Keeps a named issued-invoice template whose content is held as JSON text in DataJson.
 */
namespace Účetní.Modely
{
    public class VzorFaktury
    {
        public int Id { get; set; }
        public string Nazev { get; set; } = string.Empty;
            public string DataJson { get; set; } = string.Empty;
    }
}
