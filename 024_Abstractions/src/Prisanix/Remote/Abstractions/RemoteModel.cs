/*
 * Enums shared by the remote contract, with explicit numbers; RemoteTransport starts at 1, so its
 * default zero names no member.
 */
namespace Prisanix.Remote.Abstractions
{
	public enum ObjectType
	{
		Constants = 0,
		Dictionary = 1,
		Document = 2,
		DocumentHeader = 3,
		Storage = 4,
		Register = 5,
		Attachment = 6,
		Attachments = 7,
		OrgStruct = 8,
		CurrentOrgStruct = 9,
	}

	public enum RemoteTransport
	{
		Grpc = 1
	}
}
