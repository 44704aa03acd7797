/*
 * Data access contract for authentication: login lookup, user and role maintenance, and issuing,
 * exchanging and storing refresh tokens tied to a user name or existing token plus the caller's IP
 * address, on top of the shared IDataAccess members.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SPA_API.Models;

namespace SPA_API.Interface.IDataAccessLayer
{
    public interface IAuthService : IDataAccess
    {
        Task<User> GetLogin(User user);

        Task<Role> getUserRole(string role);
        Task SaveUser(User u);
        Task UpdateUser(User u);
        Task DeleteUser(User u);
        Task<IEnumerable<User>> GetUsers();
        Task<User> GetUser(string id);

        Task<RefreshToken> GenerateRefreshToken(string userName, string ipAddress);
        Task<RefreshToken> RefreshToken(string token, string ipAddress);
        Task SaveRefreshToken(RefreshToken token);

        // Role
        Task<IEnumerable<string>> getRoleNames();
        Task SaveRole(Role u);
        Task UpdateRole(Role u);
        Task DeleteRole(Role u);
    }
}
