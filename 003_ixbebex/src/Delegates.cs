/*
 * Declares void callback signatures: one takes a status id and message, three take only a message.
 */
namespace ixbebex
{
    public delegate void delMainProcess(int statusid, string message);
    public delegate void delExitStarted(string message);
    public delegate void delExiting(string message);
    public delegate void delExitNow(string message);
}
