/*
 * Holds the outcome of a single sign-on attempt: success flag, error and identity fields.
 */
namespace Rensavia {
    public class SsoResult {
        public bool Ok;
        public string Error = "";
        public string Tenant = "";
        public string Oid = "";
        public string Upn = "";
        public string Name = "";
    }
}
