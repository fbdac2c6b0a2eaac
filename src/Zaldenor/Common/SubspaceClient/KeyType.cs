/*
 * Two key kinds, GUEST and CLIENT, with GUEST as zero.
 */
namespace Zaldenor.Common.SubspaceClient {
    public enum KeyType {
        GUEST, CLIENT
    };
}
