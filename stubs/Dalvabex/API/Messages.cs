// Stand-in for the maker's libraries Dalvabex.API and Dalvabex.Common.Infrastructure.Messaging (not this product's
// code): the messages of the protection service's command interface, their outcome and the completion handler.
using System;
using Dalvabex.Common.Infrastructure.Configuration;

namespace Dalvabex.API
{
	/// <summary>Called once when a command completes: how the messaging went, the command's input and its output.</summary>
	public delegate void CommandCompletedHandler<TInput, TOutput>(MessageResponse messageResponse, TInput input, TOutput output, object userState);

	/// <summary>How a command's messaging went; Success and Successful are one outcome.</summary>
	public enum MessageOutcome
	{
		Success = 0,
		Successful = Success,
		Cancelled,
		ShutingDown,
		FailureInvalid,
		NotSupported,
		IntegrityError,
	}

	public class MessageResponse
	{
		public MessageResponse(MessageOutcome messageOutcome, string information)
		{
			MessageOutcome = messageOutcome;
			Information = information;
		}

		public MessageOutcome MessageOutcome { get; set; }
		public string Information { get; set; }
		public int ErrorCode { get; set; }

		public override string ToString()
		{
			return string.Format("MessageOutcome = {0}; Information = {1}; ErrorCode = {2}", MessageOutcome, Information, ErrorCode);
		}
	}

	public class EmptyMessage
	{
	}

	public class SimpleStringMessage
	{
		public SimpleStringMessage(bool success, string value)
		{
			Success = success;
			Value = value;
		}

		public bool Success { get; set; }
		public string Value { get; set; }
	}

	/// <summary>Names a job.</summary>
	public class IdentityMessage
	{
		public IdentityMessage(Guid id)
		{
			Id = id;
		}

		public Guid Id { get; set; }
	}

	/// <summary>The answer to a job submission.</summary>
	public class SubmissionResult
	{
		public SubmissionResult(bool success, Guid jobId)
		{
			Success = success;
			JobId = jobId;
		}

		public bool Success { get; set; }
		public Guid JobId { get; set; }
	}
}

namespace Dalvabex.Common.Infrastructure.Messaging
{
	public class NoInputMessage
	{
	}

	public class SimpleOutputMessage
	{
		public SimpleOutputMessage(bool success)
		{
			Success = success;
		}

		public bool Success { get; set; }
	}

	/// <summary>The user's proxies.</summary>
	public class ProxyContextMessage
	{
		public ProxyContextMessage(WebProxyItem[] proxies)
		{
			Proxies = proxies;
		}

		public WebProxyItem[] Proxies { get; set; }
	}
}
