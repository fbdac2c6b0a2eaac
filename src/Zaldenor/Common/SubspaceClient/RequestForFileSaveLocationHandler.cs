/*
 * Asks where a group's files go; answer through ProcessQueue(groupID, path).
 */
namespace Zaldenor.Common.SubspaceClient
{
    public delegate void RequestForFileSaveLocationHandler(GenericFileMessageReceiver sender, FileEventType type, string groupID, int count);
}
