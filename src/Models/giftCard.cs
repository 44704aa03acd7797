/*
 * Carries a gift card's decimal value and nothing else.
 */
namespace SPA_API.Models
{
    public class giftCard
    {
        public decimal value { get; set; }
    }
}
