namespace Sydaro.Foundations.WebClient
{
    /// <summary>
    /// Bit rates in kilobits per second, passed on as the allowed transfer rate.
    /// </summary>
    public static class ThrottleRate
    {
        /// <summary>
        /// Zero means no throttling rather than a rate of zero.
        /// </summary>
        public const uint UNLIMITED = 0;
        public const uint MIN_KBPS = 128;        // 128 kbps. E.g Dial-up
        public const uint MAX_KBPS = 655000;     // 655 Mbps. E.g Broadband 
    }
}
