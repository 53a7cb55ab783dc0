using EntityModel.Internal;
using Microsoft.EntityFrameworkCore;
using System;
using System.Threading;
using System.Threading.Tasks;
using LorlaNor.Core.Infrastructure.Migrations;
using LorlaNor.Data;


namespace LorlaNor.Services.Misc
{
    /// <summary>
    /// Singleton MigrationApplyState (Id=1) üzerinde apply ilerlemesini yönetir.
    /// </summary>
    public sealed class MigrationApplyStateService : IMigrationApplyStateService
    {
        private const short SingletonId = 1;
        private const int MaxErrorLength = 2000;

        private readonly InternalContextBase _db;

        public MigrationApplyStateService(InternalContextBase db)
        {
            _db = db;
        }

        /// <summary>
        /// Returns 0 when the state row has never been written, so callers treat that as nothing
        /// applied yet.
        /// </summary>
        public async Task<long> GetLastAppliedVersionAsync(CancellationToken cancellationToken = default)
        {
            var row = await _db.MigrationApplyStates.AsNoTracking()
                .FirstOrDefaultAsync(x => x.MigrationApplyStateID == SingletonId, cancellationToken);

            return row?.LastAppliedMigrationVersion ?? 0L;
        }

        /// <summary>
        /// Creates the singleton row on first use; a success clears any earlier error text.
        /// </summary>
        public async Task MarkAppliedAsync(long version, CancellationToken cancellationToken = default)
        {
            var row = await _db.MigrationApplyStates
                .FirstOrDefaultAsync(x => x.MigrationApplyStateID == SingletonId, cancellationToken);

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

        /// <summary>
        /// Leaves the last applied version and its timestamp untouched, so a failure does not move
        /// progress backwards.
        /// </summary>
        public async Task MarkFailedAsync(string errorMessage, CancellationToken cancellationToken = default)
        {
            var row = await _db.MigrationApplyStates
                .FirstOrDefaultAsync(x => x.MigrationApplyStateID == SingletonId, cancellationToken);

            if (row == null)
            {
                row = new MigrationApplyState { MigrationApplyStateID = SingletonId };
                _db.MigrationApplyStates.Add(row);
            }

            row.LastApplyStatus = "Failed";
            row.LastApplyError = TruncateError(errorMessage);

            await _db.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Caps stored error text at 2000 characters; null or empty messages are stored as given.
        /// </summary>
        private static string TruncateError(string errorMessage)
        {
            if (string.IsNullOrEmpty(errorMessage))
                return errorMessage;

            return errorMessage.Length <= MaxErrorLength
                ? errorMessage
                : errorMessage.Substring(0, MaxErrorLength);
        }
    }
}
