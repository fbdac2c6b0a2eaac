/*
 * Host error kinds as combinable bit flags.
 */
using System;

namespace SelsaNix.WebServiceCommunications.Host
{
    [Flags]
    public enum HostErrorType
    {
        NO_ERROR = 1,
        OLD_HOST = 2,
        NO_SUCH_PRODUCT_KEY = 4,
        WRONG_USERNAME = 8,
        /// <summary>
        /// Equals 16, the bit after WRONG_USERNAME.
        /// </summary>
        SERVER_ERROR = (1 << 4)
    }
}
