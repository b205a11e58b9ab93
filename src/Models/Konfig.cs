namespace GarbeNia.Models
{
    /// <summary>
    /// Inhalt der GarbeNia.konfig.json
    /// </summary>
    public class Konfig
    {
        public string Drucker { get; set; }
    }
}
