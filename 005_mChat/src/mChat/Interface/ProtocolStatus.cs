/*
 * Three connection states, each pinned to an explicit integer value.
 */
namespace mChat.Interface
{
    enum ProtocolStatus
    {
        Disconnected = 0,
        Connected = 1,
        Connecting = 2
    }
}
