/*
 * Callback signature that receives a single response string.
 */
using System;

namespace Zaldenor.Common.SubspaceClient {
    public delegate void ResponseReceivedEventHandler(String response);
}
