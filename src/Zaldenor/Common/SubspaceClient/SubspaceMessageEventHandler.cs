/*
 * Signature for handlers of intercepted Subspace messages, matching HandleMessage.
 */
using SelsaNix.SubspaceClient;

namespace Zaldenor.Common.SubspaceClient {
    public delegate void SubspaceMessageEventHandler(SubspaceManager manager, SubspaceEventParameters e);
}
