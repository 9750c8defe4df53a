/*
 * Horizontal alignment for device output: left, center or right.
 */
namespace Prisanix.Devices
{
	using System;

	[Serializable]
	public enum Align
	{
		Left,
		Center,
		Right
	}
}
