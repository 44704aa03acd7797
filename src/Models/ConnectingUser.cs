/*
 * Holds what AppState keeps for one session: user name, password, profile and settings.
 */
using SPA_API.DataAccess;

namespace SPA_API.Models
{
    public class ConnectingUser
    {
        public string user { get; set; }
        public string password { get; set; }
        public User userProfile { get; set; }
        public Settings setting { get; set; }
    }
}
