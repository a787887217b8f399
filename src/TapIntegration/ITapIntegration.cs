using System.Collections.Generic;

namespace LorraVex.TapIntegration
{
    /// <summary>
    /// One vendor connection. Implementations keep no progress of their own between polls; the
    /// caller stores the returned state.
    /// </summary>
    public interface ITapIntegration
    {
        string IntegrationId { get; }
        string Vendor { get; }

        /// <summary>
        /// Protocol version supported, in arbitrary format for documentation purposes
        /// </summary>
        string Protocol { get; }

        /// <summary>
        /// Retrieve new records since last call to GetNewRecords()
        /// </summary>
        /// <param name="serializedState">State saved to database after last call</param>
        /// <returns>GetNewRecordsResult</returns>
        GetNewRecordsResult GetNewRecords(string serializedState);
    }

    /// <summary>
    /// records may be null when nothing new arrived; the job then saves neither records nor state.
    /// </summary>
    public class GetNewRecordsResult
    {
        /// <summary>
        /// New records since last poll
        /// </summary>
        public List<TransactionRecord> records;

        /// <summary>
        /// Serialized state for next poll
        /// </summary>
        public string newState;

        /// <summary>
        /// Hint in seconds to wait before calling again
        /// </summary>
        public int delayHintSeconds;
    }

    /// <summary>
    /// Base class for integration that supports state
    /// </summary>
    public abstract class TapIntegerationBase : ITapIntegration
    {
        public abstract string Vendor { get; }
        public abstract string Protocol { get; }

        public abstract GetNewRecordsResult GetNewRecords(string serializedState);
        public string IntegrationId { get; private set; }

        protected TapIntegerationBase(string integrationId)
        {
            this.IntegrationId = integrationId;
        }
    }
}
