/*
 * Wraps a single chat in the shared result response shape.
 */
namespace rallavio
{
	public class SessionChatResult : ResultResponse<Chat>{}
}
