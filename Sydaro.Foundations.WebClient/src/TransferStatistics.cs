using NodaTime;

namespace Sydaro.Foundations.WebClient
{
    /// <summary>
    /// Statistics to be obtained from a file transfer operation
    /// </summary>
    class TransferStatistics
    {
        /// <summary>
        /// Amount of traffic to transfer
        /// </summary>
        public long BytesTransferred { get; set; }
        /// <summary>
        /// Calculated duration of the transfer operation
        /// </summary>
        public Duration TransferDuration { get; set; }
        /// <summary>
        /// True if finished
        /// </summary>
        public bool TransferFinished { get; set; }
    }
}
