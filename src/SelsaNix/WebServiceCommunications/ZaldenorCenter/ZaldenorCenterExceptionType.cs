/*
 * Two Zaldenor Center error kinds: no contact, or unknown product key.
 */
namespace SelsaNix.WebServiceCommunications.ZaldenorCenter
{
    public enum ZaldenorCenterExceptionType
    {
        COULD_NOT_CONTACT_ZALDENOR_CENTER = 1,
        NO_SUCH_PRODUCT_KEY = 2
    }
}
