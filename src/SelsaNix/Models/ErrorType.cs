namespace SelsaNix.Models
{
    /// <summary>
    /// Values are distinct bits, but NO_ERROR is 1, not 0, so default(ErrorType) matches no member.
    /// </summary>
    public enum ErrorType
    {
        NO_ERROR = 0x1, // No problem ;-)
        SERVER_DOWN = 0x2, // mBox couldn't establish connection to the Application Server
        SERVER_BOOTING = 0x4, // mBox was able to start swap of ApplicationServer, but not completed yet
        SESSION_NOT_READY = 0x8, // The session request could not be fulfilled, neither locally nor by booting an Application Server
        OUT_OF_SESSIONS = 0x10, // no free sessions left
        NO_SUCH_PRODUCT_KEY = 0x20, // The requested product key is unknown
        NO_SUCH_TEMPLATE = 0x40, // mBox unable to find an Application Server for the requested Product
        PRODUCT_ACCESS_DENIED = 0x80, // client tried to connect to a product that is not meant to be connected using 
        SESSION_NOT_READY_KEEP_TRYING = 0x100, // in case of reconnect menu: keep trying since sessionLoader is still waiting for a swapInstance
        SESSION_NOT_REACHABLE = 0x200 // still waiting for session Load but it even though session status is OK the session can't be reached yet. keep trying in case of re-connect menu
    }
}
