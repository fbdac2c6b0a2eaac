/*
 * Holds a user's login; the plain Password is never written to JSON, only the encrypted
 * Validation.
 */
using Newtonsoft.Json;

namespace SelsaNix.Models
{
    public class UserInfo
    {
        public string User { get; set; }
        [JsonIgnore] public string Password { get; set; }
        public string Validation { get; set; }
        public bool RememberPassword { get; set; }
    }
}
