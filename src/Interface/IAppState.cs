/*
 * Keeps connected users keyed by token: setUser adds one, checkUser and removeUser find or drop
 * it, DeleteExpiredUsers purges.
 */
using System;
using SPA_API.Models;

namespace SPA_API.Interface
{
    public interface IAppState
    {
        void setUser(string token, string user, string password, int validFor, DateTime issueAt, User userProfile, dynamic setting);
        ConnectingUser checkUser(string token);
        bool removeUser(string token);
        void DeleteExpiredUsers();
    }
}
