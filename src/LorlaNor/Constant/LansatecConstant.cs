/*
 * Builds relative endpoint paths for the migration server. GetEndPoint puts a name and a suffix
 * under "api/v1/", so PendingState.State with an empty suffix gives
 * "api/v1/Migration/PendingState".
 */
namespace LorlaNor.Constant.Utility
{
    /// <summary>Endpoints of the migration server, relative to its base address.</summary>
    public static class LansatecConstant
    {
        public static string GetEndPoint(string endpoint, string suffix) => $"api/v1/{endpoint}{suffix}";

        public static class Database
        {
            public static class PendingState
            {
                public const string State = "Migration/PendingState";
                public const string Apply = "Migration/State/Apply";
            }
        }
    }
}
