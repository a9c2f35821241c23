using System;
using Sydaro.Foundations.WebClient.Api;
using NLog;

namespace Sydaro.Foundations.WebClient
{
    /// <summary>
    ///     Base class for File Upload and Download
    /// </summary>
    internal class FileTransfer
    {
        private uint _bitRateKbps;

        /// <summary>
        ///     The Bit Rate in Kbps to transfer the File the Proper Tuple is assigned
        ///     according to the protocol. Minimum allowed 128 kbps
        ///     see https://en.wikipedia.org/wiki/Bit_rate
        /// </summary>
        protected uint BitRateKbps
        {
            get { return _bitRateKbps; }
            set
            {
                // Zero is let through as meaning no limit; any other value must lie between 128
                // and 655000 kbps inclusive, or the setter throws before the field changes.
                if ((value != 0) && (value < ThrottleRate.MIN_KBPS || value > ThrottleRate.MAX_KBPS))
                    throw new ArgumentOutOfRangeException(nameof(value));

                _bitRateKbps = value;
            }
        }
    }
}
