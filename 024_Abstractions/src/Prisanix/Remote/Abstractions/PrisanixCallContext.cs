using System;
using System.Threading;

namespace Prisanix.Remote.Abstractions
{
	/// <summary>
	/// Ambient information about the Prisanix remote call currently in flight on this
	/// async flow, typically the end user code the call runs on behalf of.
	///
	/// Backed by <see cref="AsyncLocal{T}"/>, so the value automatically flows through
	/// awaits. Code running outside a user-bound scope reads a null user code.
	/// </summary>
	public static class PrisanixCallContext
	{
		/// <summary>
		/// Nullable so an unbound flow reads null; a value set inside an awaited callee does not
		/// leak back to the caller's flow.
		/// </summary>
		private static readonly AsyncLocal<Guid?> UserCode = new AsyncLocal<Guid?>();

		/// <summary>
		/// The business-level user code bound to the current async flow, or null when
		/// the flow is not running on behalf of a specific Prisanix user.
		/// </summary>
		public static Guid? CurrentUserCode
		{
			get => UserCode.Value;
			set => UserCode.Value = value;
		}

		/// <summary>
		/// Binds <paramref name="userCode"/> as the current user code for the lifetime of
		/// the returned scope, restoring the previous value on dispose.
		/// </summary>
		public static IDisposable BindUser(Guid? userCode)
		{
			// Capture before overwriting so nested binds unwind in order.
			var previous = UserCode.Value;
			UserCode.Value = userCode;
			return new ResetScope(previous);
		}

		private sealed class ResetScope : IDisposable
		{
			private readonly Guid? _previous;

			public ResetScope(Guid? previous)
			{
				_previous = previous;
			}

			public void Dispose()
			{
				// Restores the captured value rather than clearing, so disposing an inner scope
				// returns to the outer user. Dispose scopes in reverse order of binding.
				UserCode.Value = _previous;
			}
		}
	}
}
