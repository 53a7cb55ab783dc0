/*
 * Keeps migration apply progress in a single MigrationApplyState row with ID 1, which the first
 * write creates if it is missing. ApplyAsync posts the payload to the migration server. Only after
 * a success status does it store the server head capture id as the last applied version, through
 * MarkAppliedAsync. Any exception during the request is stored through MarkFailedAsync and
 * rethrown. GetLastAppliedVersionAsync reads the same row without tracking.
 */
using EntityModel.Internal;
using Microsoft.EntityFrameworkCore;
using System;
using System.Threading;
using System.Threading.Tasks;
using LorlaNor.Core.Infrastructure.Migrations;
using LorlaNor.Data;
using LorlaNor.Constant.Utility;
using Newtonsoft.Json;


namespace LorlaNor.Services.Misc
{
    /// <summary>
    /// Singleton MigrationApplyState (Id=1) üzerinde apply ilerlemesini yönetir.
    /// </summary>
    public sealed class MigrationApplyStateService : IMigrationApplyStateService
    {
        private const short SingletonId = 1;
        /// <summary>
        /// Upper bound, in characters, on the stored error text; TruncateError cuts longer
        /// messages.
        /// </summary>
        private const int MaxErrorLength = 2000;

        private readonly InternalContextBase _db;
        private readonly IHttpClientFactory _httpClientFactory;

        public MigrationApplyStateService(InternalContextBase db, IHttpClientFactory httpClientFactory)
        {
            _db = db;
            _httpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// Reports the applied rows to the migration server's state/apply endpoint, so it stops sending
        /// them, then records the server's head capture id; a failure is recorded and rethrown.
        /// </summary>
        public async Task ApplyAsync(StateApplyPayload payload, CancellationToken ct)
        {
            try
            {
                var client = _httpClientFactory.CreateClient("BaseMigrationClient");
                using var content = new StringContent(JsonConvert.SerializeObject(payload), System.Text.Encoding.UTF8, "application/json");
                using var response = await client.PostAsync(
                    LansatecConstant.GetEndPoint(LansatecConstant.Database.PendingState.Apply, ""), content, ct);
                // A non-success status throws here, so it reaches the catch below just as a
                // network failure would.
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                // CancellationToken.None lets the failure be saved even when ct caused the
                // exception; throw then rethrows the original exception.
                await MarkFailedAsync(ex.Message, CancellationToken.None);
                throw;
            }

            // Runs outside the try, so an error while saving the success is not recorded as a
            // failure.
            await MarkAppliedAsync(payload.ServerHeadCaptureId, ct);
        }

        public async Task<long> GetLastAppliedVersionAsync(CancellationToken cancellationToken = default)
        {
            var row = await _db.MigrationApplyStates.AsNoTracking()
                .FirstOrDefaultAsync(x => x.MigrationApplyStateID == SingletonId, cancellationToken);

            // With no row yet, the last applied version is 0.
            return row?.LastAppliedMigrationVersion ?? 0L;
        }

        public async Task MarkAppliedAsync(long version, CancellationToken cancellationToken = default)
        {
            var row = await _db.MigrationApplyStates
                .FirstOrDefaultAsync(x => x.MigrationApplyStateID == SingletonId, cancellationToken);

            // The first write creates the singleton row.
            if (row == null)
            {
                row = new MigrationApplyState { MigrationApplyStateID = SingletonId };
                _db.MigrationApplyStates.Add(row);
            }

            row.LastAppliedMigrationVersion = version;
            row.LastAppliedAt = DateTime.UtcNow;
            row.LastApplyStatus = "Success";
            row.LastApplyError = null;

            await _db.SaveChangesAsync(cancellationToken);
        }

        public async Task MarkFailedAsync(string errorMessage, CancellationToken cancellationToken = default)
        {
            var row = await _db.MigrationApplyStates
                .FirstOrDefaultAsync(x => x.MigrationApplyStateID == SingletonId, cancellationToken);

            if (row == null)
            {
                row = new MigrationApplyState { MigrationApplyStateID = SingletonId };
                _db.MigrationApplyStates.Add(row);
            }

            // The last applied version and time stay as they were, so GetLastAppliedVersionAsync
            // still reports the last success.
            row.LastApplyStatus = "Failed";
            row.LastApplyError = TruncateError(errorMessage);

            await _db.SaveChangesAsync(cancellationToken);
        }

        private static string TruncateError(string errorMessage)
        {
            if (string.IsNullOrEmpty(errorMessage))
                return errorMessage;

            // A 2500-character message is stored as its first 2000 characters; a null or empty
            // message is returned unchanged.
            return errorMessage.Length <= MaxErrorLength
                ? errorMessage
                : errorMessage.Substring(0, MaxErrorLength);
        }
    }
}
