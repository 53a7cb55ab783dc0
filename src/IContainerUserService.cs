/*
 * Contract for user administration: listing, lookup by email or id, create, update, delete,
 * environment grant and revoke, account unlock and turning off two-factor sign-in. Request bodies
 * go in as raw strings, and every result comes back as a string.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net.Http.Json;
using System.Text.Json;
using System.Reflection.Metadata;
using System.Text.Json.Nodes;
using LorlaNor.Core.Configuration;
using LorlaNor.Core.Infrastructure;

namespace LorlaNor.Services
{
    public interface IContainerUserService
    {
        Task<string> GetUsers();
        Task<string> GetUserWithName(string email);
        Task<string> GetUserById(string id);
        Task<string> CreateUser(string body);
        Task<string> UpdateUser(string id, string body);
        Task<string> DeleteUser(string id);
        Task<string> RevokeEnvironment(string userId);
        Task<string> AddEnvironment(string userId);
        Task<string> Unlock(string userId);
        Task<string> DisableTwoFactor(string userId);
    }

}
