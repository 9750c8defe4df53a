namespace ClientRuntime;

using Prisanix.Client;
using Prisanix.Core;
using Prisanix.Events;
using System.Threading.Tasks;

internal class ClientEventManager : EventManager {
	private readonly string _thisInstanceCode = Guid.NewGuid().ToString();

	public ClientEventManager(KClientContext appContext) : base(appContext) {
	}

	public string GetSessionId() {
		return _thisInstanceCode;
	}

	public override EventResult RaiseEvent(EventData data) {
		data.EventSource = _thisInstanceCode;
		if (data.EventName == "UpdateLocks") {
			// Lock updates are sent to the server in the background so the caller is not blocked
			_ = Task.Factory.StartNew(() => {
				((KClientContext)AppContext)
					.Execute((api) => {
						api.RaiseEvent(data.ToFastBinary());
						return true;
					});
			});
		}
		return base.RaiseEvent(data);
	}
}
