namespace SPA_API.Models
{
    /// <summary>
    /// An employee with availability for one day; mapped from Employee and never stored.
    /// </summary>
    public class EmpRoster : Employee
    {
        public bool isAvailable { get; set; }
        public string remarks { get; set; }
    }
}
