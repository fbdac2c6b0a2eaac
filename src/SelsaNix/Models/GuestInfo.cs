/*
 * Carries the data kept about one guest: identity, network addresses and ports, login and VNC
 * credentials, life-cycle timestamps, its GuestState and any ErrorType with message. It has no
 * behaviour; every member is a settable property.
 */
using System;
using Newtonsoft.Json;

namespace SelsaNix.Models
{
    public class GuestInfo
    {
        public string VncPassword { get; set; }
        public string MacEnd { get; set; }
        public bool ForceShutdownAfterUpdate { get; set; }
        public bool IsAdmin { get; set; }
        public string AppHandle { get; set; }
        public string VmId { get; set; }
        public string[] Nets { get; set; }
        public bool Admin { get; set; }
        public string SendUsageInfoTo { get; set; }
        /// <summary>
        /// ErrorType values are single bits, e.g. OUT_OF_SESSIONS is 0x10; NO_ERROR is 0x1, not
        /// zero, so an unset field matches no named value.
        /// </summary>
        public ErrorType ErrorType { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Unset DateTime properties hold DateTime.MinValue, not null, so a missing time shows up
        /// only as that value.
        /// </summary>
        public DateTime Registered { get; set; }
        public string RemoteIP { get; set; }
        public DateTime SessionChecked { get; set; }
        public DateTime SessionReleased { get; set; }
        public string GuestVersion { get; set; }
        public string WindowsUser { get; set; }
        public string WindowsPassword { get; set; }
        public int VNCPort { get; set; }
        public int Port { get; set; }
        public DateTime SessionReserved { get; set; }
        public DateTime Shutdown { get; set; }
        public DateTime LastGuestPing { get; set; }
        public string PublicIP { get; set; }
        public DateTime Disconnected { get; set; }
        public int ProcessID { get; set; }
        /// <summary>
        /// An unset State reads as BOOTING, since that member is 0.
        /// </summary>
        public GuestState State { get; set; }
        public string GuestID { get; set; }
        public string Path { get; set; }
        public DateTime Started { get; set; }
        public DateTime LastLoggedOut { get; set; }
        public string ClientDomain { get; set; }
        public string MachineName { get; set; }
        public string HostName { get; set; }
        public string IP { get; set; }
    }
}
