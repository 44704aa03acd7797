namespace SPA_API.Models
{
    /// <summary>
    /// Request body { mode, data }.
    /// </summary>
    public class ApiModel<T>
    {
        public string mode { get; set; }
        public T data { get; set; }
    }
}
