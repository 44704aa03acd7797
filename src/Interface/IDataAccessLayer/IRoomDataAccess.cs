/*
 * Room data access: GetRooms lists a branch's rooms, with includeInactive defaulting to false;
 * single rooms are keyed by string id and saved, updated or deleted.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SPA_API.Models;

namespace SPA_API.Interface.IDataAccessLayer
{
    public interface IRoomDataAccess : IDataAccess
    {
        Task<IEnumerable<Room>> GetRooms(string BranchId, bool includeInactive = false);
        Task<Room> GetRoom(string RoomId);
        Task SaveRoom(Room e);
        Task UpdateRoom(Room e);
        Task DeleteRoom(Room e);
    }
}
