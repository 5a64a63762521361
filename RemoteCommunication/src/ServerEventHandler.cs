/*
 * Declares the callback signature for server events that carry ServerEventArgs.
 */
namespace RemoteCommunication
{
	public delegate void ServerEventHandler(object sender, ServerEventArgs e);
}
