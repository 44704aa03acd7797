/*
 * Keeps login sessions in a thread-safe dictionary keyed by token, each entry pairing the user's
 * details with an expiry time. setUser adds or replaces an entry, checkUser reads it and
 * removeUser drops it. Expiry is only acted on by DeleteExpiredUsers; checkUser returns any stored
 * entry, whatever its expiry.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using SPA_API.Interface;
using SPA_API.Models;

namespace SPA_API
{
    /// <summary>
    /// In-memory session store keyed by the token string, one for the whole program.
    /// </summary>
    public class AppState : IAppState
    {
        private readonly ConcurrentDictionary<string, (ConnectingUser user, DateTime expires)> sessions = new();

        /// <summary>
        /// validFor is in minutes from issueAt.
        /// </summary>
        public void setUser(string token, string user, string password, int validFor, DateTime issueAt, User userProfile, dynamic setting)
        {
            // The indexer overwrites any entry already held for this token. Expiry example:
            // issueAt 10:00 with validFor 30 gives 10:30.
            sessions[token] = (new ConnectingUser { user = user, password = password, userProfile = userProfile, setting = setting }, issueAt.AddMinutes(validFor));
        }

        public ConnectingUser checkUser(string token)
        {
            // A null token gives null instead of reaching TryGetValue, which throws on a null key.
            return token != null && sessions.TryGetValue(token, out var session) ? session.user : null;
        }

        public bool removeUser(string token)
        {
            return token != null && sessions.TryRemove(token, out _);
        }

        public void DeleteExpiredUsers()
        {
            // ToList takes the keys first, so removal does not run inside the filter. Expiry is
            // compared against local time.
            foreach (var token in sessions.Where(x => x.Value.expires < DateTime.Now).Select(x => x.Key).ToList())
                sessions.TryRemove(token, out _);
        }
    }
}
