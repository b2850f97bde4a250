using System;
using System.Text;

namespace EVREREN.Integration.Common.Utility
{
    public static class Utility
    {
        private static readonly DateTime _unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Determines if the supplied IP Address is an external address.
        /// </summary>
        public static bool IsIpExternal(string ipAddress)
        {
            // Null or empty input counts as not external.
            if (string.IsNullOrEmpty(ipAddress))
            {
                return false;
            }

            var external = true;
            // Only the leading octets are compared, as text. 10, 127, 172.16 to 172.31 and 192.168
            // are internal, and anything else, including hostnames and IPv6, is external.
            var octets = ipAddress.Split('.');
            int second;

            if ((octets[0] == "192" && octets.Length > 1 && octets[1] == "168") ||
                (octets[0] == "172" && octets.Length > 1 && int.TryParse(octets[1], out second) && second >= 16 && second <= 31) ||
                (octets[0] == "10") ||
                (octets[0] == "127"))
            {
                external = false;
            }

            return external;
        }

        /// <summary>
        /// Convert a Unix timestamp (seconds) into a DateTime.
        /// </summary>
        public static DateTime DateFromTimestamp(long timestamp)
        {
            // For example, a timestamp of 86400 gives midnight UTC one day after the epoch. Values
            // outside DateTime's range throw ArgumentOutOfRangeException.
            return _unixEpoch.AddSeconds(timestamp);
        }

        /// <summary>
        /// Base64 encode a string.
        /// </summary>
        public static string Base64EncodeString(string inputString)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(inputString));
        }

        /// <summary>
        /// Check to see if today is the first day of a calendar quarter.
        /// </summary>
        public static bool IsFirstDayOfQuarter()
        {
            var isFirstDay = false;

            // Uses the local date, not UTC.
            var month = DateTime.Today.Month;
            var day = DateTime.Today.Day;

            switch (month)
            {
                case 1:
                case 4:
                case 7:
                case 10:
                    if (day == 1)
                    {
                        isFirstDay = true;
                    }
                    break;
                default:
                    isFirstDay = false;
                    break;
            }
            return isFirstDay;
        }
    }
}
