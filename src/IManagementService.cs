/*
 * Contract for container-level management calls: fetching container info, setting its
 * unique-id-used flag, adding or removing integration licences, and checking one API key against
 * another.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net.Http.Json;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using LorlaNor.Core.Infrastructure;
using LorlaNor.Core.Models.Management;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace LorlaNor.Services
{
    public interface IManagementService
    {
        Task<ContainerResponse> GetContainerInfo(string apiKey);
        /// <summary>
        /// Unlike the other three members, this one takes no API key, so the caller does not choose
        /// the target container through this signature.
        /// </summary>
        Task<Container> UpdateContainerUniqueIdUsedField(bool uniqueIdUsed);
        /// <summary>
        /// Each tuple pairs an integration licence name with whether to add (true) or delete it.
        /// </summary>
        Task<IntegrationLicenseRootResponse> UpdateContainerIntegrationLicense(string apiKey, List<(string integrationLicenseName, bool add)> payload);
        Task<bool> ContainerVerification(string apiKey, string verifyApiKey);
    }



}
