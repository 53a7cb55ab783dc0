/*
 * Contract for user administration: listing users by environment, lookup by name or id, create,
 * update, patch and delete, role assignment, and granting or revoking an environment. Every
 * operation returns its result as a plain string.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net.Http.Json;
using System.Text.Json;
using LorlaNor.Core.Infrastructure;

namespace LorlaNor.Services
{
    public interface IAuthSaferService
    {
        Task<string> GetUsers(string userEnvironment);
        Task<string> GetUserWithName(string userName);
        Task<string> GetUserById(string id);
        Task<string> CreateUser(AuthSaferUserCreate authSaferUser);
        Task<string> AssingRole(AssignRole role);
        Task<string> UpdateUser(string id, string body);
        Task<string> PatchUser(string id, string body);
        Task<string> DeleteUser(string id);
        Task<string> RevokeEnvironment(string userId, string userEnvironment);
        Task<string> AddEnvironment(string userId, string userEnvironment);
    }
}
