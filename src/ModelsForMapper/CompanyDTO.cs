namespace SPA_API.ModelsForMapper
{
    /// <summary>
    /// A division as the POS getDivisionList sends it.
    /// </summary>
    public class CompanyDTO
    {
        public string INITIAL { get; set; }
        public string NAME { get; set; }
        public string COMADD { get; set; }
        public string TELA { get; set; }
    }
}
