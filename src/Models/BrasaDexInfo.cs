namespace GarbeNia.Models
{
    /// <summary>
    /// Anfrage an das BrasaDex-API (getLabel), wird so wie sie ist serialisiert
    /// </summary>
    public class BrasaDexInfo
    {
        public string custGender { get; set; }
        public string custAddrZip { get; set; }
        public string custAddrCountry { get; set; }
        public bool custB2B { get; set; }
        public string custName { get; set; }
        public string[] products { get; set; }
    }
}
