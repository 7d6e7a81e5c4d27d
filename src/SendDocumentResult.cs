/*
 * Reports a send outcome with a success flag, an Error code and a message.
 */
namespace Talneren.Diadoc
{
	public class SendDocumentResult
	{
		public Error ErrorCode { get; set; }
		public bool Success { get; set; }
		public string Message { get; set; }
	}
}
