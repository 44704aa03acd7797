/*
 * Positional record pairing employee and room arrays with a start and an end held as strings.
 */
namespace SPA_API.DataAccess
{
    public record FreeTimeBlock(
        SPA_API.Models.Employee[] empList,
        SPA_API.Models.Room[] roomList,
        string Start,
        string End
        );
}
