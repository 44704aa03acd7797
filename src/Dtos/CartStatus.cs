/*
 * Stages a booking cart moves through.
 */
namespace SPA_API.Dtos
{
    public enum CartStatus
    {
        /// <summary>
        /// Value 0, the default status filter for ICartService.GetUserCartAsync.
        /// </summary>
        Active,
        ApprovalPending,
        Approved,
        Completed,
        Cancelled
    }
}
