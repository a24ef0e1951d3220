/*
 * Handler signature taking an untyped sender and an untyped argument.
 */
namespace mChat.Plugins.Jabber
{
    public delegate void AJabberEvent(object Sender, object args);
}
