/*
 * Stores and queries users, roles and refresh tokens in the MongoDB collections Users, Roles and
 * RefreshTokens, through the _database inherited from DAccess. Passwords go through
 * ImsHelper.Encrypt before every insert, replace or login lookup, so the stored value and the
 * value compared against it are both in encrypted form. Refresh tokens form a chain. RefreshToken
 * looks up the presented token and, if it was already revoked, revokes its descendants. It then
 * rejects the token unless it is active, rotates it into a new one and deletes the user's stale
 * tokens. Token lifetime and retention are read from configuration only by the three-argument
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using BelneRa.Helper;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using SPA_API.Interface;
using SPA_API.Interface.IDataAccessLayer;
using SPA_API.Models;

namespace SPA_API.DataAccess
{
    public class AuthService : DAccess, IAuthService, IDataAccess
    {
        #region Constructor
        /// <summary>
        /// Minutes a new refresh token stays valid, read from RefreshToken:Expires, and 0 when the
        /// two-argument constructor is used.
        /// </summary>
        private readonly int rTokenLifeTime;

        private readonly IConfiguration config;
        public AuthService(IAppState appState, IMemoryCache memoryCache, IConfiguration config) : base(appState, memoryCache)
        {
            this.config = config;
            // Convert.ToInt16 returns 0 for a missing (null) key and throws when the value is
            // non-numeric or outside the short range.
            rTokenLifeTime = Convert.ToInt16(config.GetSection("RefreshToken:Expires").Value);
            rTokenTTL = Convert.ToInt16(config.GetSection("RefreshToken:TTL").Value);
        }
        public AuthService(IAppState _appState, IMemoryCache _memoryCache) : base(_appState,_memoryCache)
        {
        }
        #endregion

        public async Task<User> GetLogin(User user)
        {
            // Overwrites the caller's User.Password with the encrypted value before it goes into
            // the filter.
            user.Password = ImsHelper.Encrypt(user.Password, "PASSWORD_ENCRYPTION_KEY");
            BsonDocument filter = new BsonDocument();
            filter.Add("_id", user.UserId);
            filter.Add("Password", user.Password);
            var connect= _database.GetCollection<User>("Users");
            var records = await connect.FindAsync(filter);
           // Returns null unless one document matches both the id and the encrypted password,
           // which requires Encrypt to give the same output it gave when the user was saved.
           return records.ToList().FirstOrDefault();
        }
        public async Task<Role> getUserRole(string role)
        {
            BsonDocument filter = new BsonDocument();
            filter.Add("_id", role);
            var connect = _database.GetCollection<Role>("Roles");
            var records = await connect.FindAsync(filter);
            return records.ToList().FirstOrDefault();
        }
        public async Task SaveUser(User u)
        {
            // The caller's object keeps the encrypted password after the insert.
            u.Password = ImsHelper.Encrypt(u.Password, "PASSWORD_ENCRYPTION_KEY");
            await _database.GetCollection<User>("Users").InsertOneAsync(u);
        }
        public async Task UpdateUser(User u)
        {
            // Encrypts whatever Password holds, so the caller must pass the plain password, not
            // the stored encrypted one.
            u.Password = ImsHelper.Encrypt(u.Password, "PASSWORD_ENCRYPTION_KEY");

            BsonDocument filter = new BsonDocument();
            filter.Add("_id",u.UserId);
            var connect = _database.GetCollection<User>("Users");
            // Replaces the whole document matched by _id; with no match nothing is written, since
            // no upsert option is given.
            await connect.ReplaceOneAsync(filter, u);
        }
        public async Task DeleteUser(User u)
        {
            BsonDocument filter = new BsonDocument();
            filter.Add("_id", u.UserId);
            var connect = _database.GetCollection<User>("Users");
            await connect.DeleteOneAsync(filter);
        }
        public async Task<IEnumerable<User>> GetUsers()
        {
            BsonDocument filter = new BsonDocument();
            var connect = _database.GetCollection<User>("Users");
            var records = await connect.FindAsync(filter);
            var li = records.ToList();
            // Blanks passwords only in the returned objects; the stored documents keep theirs.
            li.ForEach(x => { x.Password = string.Empty; });
            return li;
        }
        public async Task<User> GetUser(string id)
        {
            BsonDocument filter = new BsonDocument();
            filter.Add("_id", id);
            var connect = _database.GetCollection<User>("Users");
            var records = await connect.FindAsync(filter);
            // Returns null when no user has that id, and unlike GetUsers it leaves Password as
            // stored.
            return records.FirstOrDefault();
        }

        #region Token
        public async Task<RefreshToken> GenerateRefreshToken(string userName,string ipAddress)
        {
            // Expires is rTokenLifeTime minutes after now, for example 10:00 plus 15 configured
            // minutes gives 10:15, and both times are converted to local time.
            RefreshToken refreshToken = new RefreshToken
            {
                UserId = userName,
                Token = generateKey(),
                Expires = DateTime.UtcNow.AddMinutes(rTokenLifeTime).ToLocalTime(),
                Created = DateTime.UtcNow.ToLocalTime(),
                CreatedByIp = ipAddress,
            }; 
            // The token is persisted before it is returned, so rotateRefreshToken can link the old
            // token to it by value.
            await SaveRefreshToken(refreshToken);
            return refreshToken;
        }
        public async Task SaveRefreshToken(RefreshToken token)
        {
            await _database.GetCollection<RefreshToken>("RefreshTokens").InsertOneAsync(token);
        }
        public async Task  revokeRefreshToken(string refreshToken,string ipAddress, string reason = null, string replacedByToken = null)
        {
            // revoke token and save
            var filter = Builders<RefreshToken>.Filter.Eq(rt => rt.Token, refreshToken);
            var update = Builders<RefreshToken>.Update.
                Set(rt => rt.Revoked, DateTime.Now.ToLocalTime()).
                Set(rt => rt.RevokedByIp, ipAddress).
                Set(rt => rt.ReasonRevoked, reason).
                Set(rt => rt.ReplacedByToken, replacedByToken);
            // UpdateOneAsync changes only the first document with this token value, and a token
            // that is not found is a silent no-op.
            await _database.GetCollection<RefreshToken>("RefreshTokens").UpdateOneAsync(filter,update);
        }
        public async Task<RefreshToken> RefreshToken(string token, string ipAddress)
        {
            var refreshToken = await getRefreshTokenByToken(token);

            // Presenting a token that was already revoked is treated as reuse, so the tokens
            // issued after it are revoked before the request is rejected.
            if (refreshToken.IsRevoked)
            {
                // revoke all descendant tokens in case this token has been compromised
                await revokeDescendantRefreshTokens(refreshToken, ipAddress, "Attempted reuse of revoked ancestor token: " + token);
            }

            // The revocation above is already saved when this throws, and the message matches the
            // one for an unknown token.
            if (!refreshToken.IsActive)
            {
                throw new Exception("Invalid token");
            }

            // The new token is saved first, then the old one is revoked with ReplacedByToken
            // pointing to it, building the chain that revokeDescendantRefreshTokens follows.
            var newRefreshToken = await rotateRefreshToken(refreshToken, ipAddress);

            // remove old refresh tokens from user
            await removeOldRefreshTokens(refreshToken.UserId);

            return newRefreshToken;
        }
        #region private
        private async Task<RefreshToken> rotateRefreshToken(RefreshToken refreshToken, string ipAddress)
        {
            var newRefreshToken = await GenerateRefreshToken(refreshToken.UserId, ipAddress);
            await revokeRefreshToken(refreshToken.Token, ipAddress, "Replaced by new token", newRefreshToken.Token);
            return newRefreshToken;
        }
        private async Task removeOldRefreshTokens(string userName)
        {
            // remove old expired refresh tokens of the user
            var filter = Builders<RefreshToken>.Filter.And(new FilterDefinition<RefreshToken>[] {
                        Builders<RefreshToken>.Filter.Eq(rt => rt.UserId, userName),
                        Builders<RefreshToken>.Filter.Lt(rt => rt.Expires, DateTime.UtcNow.ToLocalTime()),
                        Builders<RefreshToken>.Filter.Lt(rt => rt.Created,  DateTime.UtcNow.AddDays(-rTokenTTL).ToLocalTime()),
            });
            await _database.GetCollection<RefreshToken>("RefreshTokens").DeleteManyAsync(filter);
        }

        /// <summary>
        /// Retention in days for expired tokens, read from RefreshToken:TTL in the three-argument
        /// constructor.
        /// </summary>
        int rTokenTTL;
        private async Task<RefreshToken> getRefreshTokenByToken(string token)
        {
            var filter = Builders<RefreshToken>.Filter.Eq(rt => rt.Token, token);
            RefreshToken r = await _database.GetCollection<RefreshToken>("RefreshTokens").Find(filter).FirstOrDefaultAsync();
            if (r == null)
            {
                // A missing token fails here, which also stops RefreshToken and the descendant
                // walk with the same message.
                throw new Exception("Invalid token");
            }
            return r;
        }
        /// <summary>
        /// Follows ReplacedByToken links and stops at the first active descendant, revoking only
        /// that one. For a chain A→B→C with B revoked and C active, C is revoked and the walk ends,
        /// and a broken link throws.
        /// </summary>
        private async Task revokeDescendantRefreshTokens(RefreshToken refreshToken, string ipAddress, string reason)
        {
            // recursively traverse the refresh token chain and ensure all descendants are revoked
            if (!string.IsNullOrEmpty(refreshToken.ReplacedByToken))
            {
                var childToken= await getRefreshTokenByToken(refreshToken.ReplacedByToken);
                if(childToken.IsActive)
                {
                    await revokeRefreshToken(childToken.Token, ipAddress, reason);
                }
                else
                {
                    await revokeDescendantRefreshTokens(childToken, ipAddress, reason);
                }
            }
        }

        #endregion private
        #region
        internal static string generateKey()
        {
            // 64 random bytes encode to an 88-character Base64 string.
            var randomNumber = new byte[64];
            using var rng = new RNGCryptoServiceProvider();
            rng.GetBytes(randomNumber);
            return Convert.ToBase64String(randomNumber);
        }
        #endregion

        #endregion Token

        #region Role
        public async Task<IEnumerable<string>> getRoleNames()
        {
            // Only _id is projected, so the other fields of each Role are left at their defaults.
            var fields= new List<BsonDocument> { new BsonDocument("$project", 
            new BsonDocument("_id", 1))  };
            var records = await _database.GetCollection<Role>("Roles").AggregateAsync<Role>(fields);
            // ToEnumerable reads the cursor lazily as the caller enumerates the result.
            return records.ToEnumerable().Select(x=> { return x.role; });
        }
        public async Task SaveRole(Role u)
        {
            await _database.GetCollection<Role>("Roles").InsertOneAsync(u);
        }
        public async Task UpdateRole(Role u)
        {
            BsonDocument filter = new BsonDocument();
            filter.Add("_id", u.role);
            var connect = _database.GetCollection<Role>("Roles");
            // Matches on _id against role, as DeleteRole does, and with no match nothing is
            // written.
            await connect.ReplaceOneAsync(filter, u);
        }
        public async Task DeleteRole(Role u)
        {
            BsonDocument filter = new BsonDocument();
            filter.Add("_id", u.role);
            var connect = _database.GetCollection<Role>("Roles");
            await connect.DeleteOneAsync(filter);
        }
        #endregion

    }
}
